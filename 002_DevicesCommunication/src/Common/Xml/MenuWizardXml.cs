using System.Xml;

namespace Devices.Common.Xml
{
    /// <summary>
    /// One screen of the device's custom menu wizard, as the device sends it:
    /// &lt;MenuWizard Title="..." Exit="false"&gt; with its &lt;Item Index="n"&gt; choices. An exit
    /// screen (Exit true) ends the wizard.
    /// </summary>
    public class MenuWizardXml
    {
        public bool Exit { get; private set; }

        /// <summary>
        /// Reads a screen; false when the text is no menu wizard screen.
        /// </summary>
        public bool Parse(string xml)
        {
            var document = new XmlDocument { XmlResolver = null };
            try
            {
                document.LoadXml(xml);
                var screen = document.DocumentElement;
                if (screen.Name != "MenuWizard")
                    return false;
                Exit = screen.HasAttribute("Exit") && XmlConvert.ToBoolean(screen.GetAttribute("Exit"));
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
            catch (System.FormatException)
            {
                return false;
            }
        }
    }
}
