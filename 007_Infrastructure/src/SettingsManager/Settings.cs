/*
 * A root group with SettingsGroup's behavior under its own XML type name.
 */
using System.Xml.Serialization;

namespace Infrastructure.SettingsManager
{
	[XmlType]
    public class Settings : SettingsGroup
    {
        public Settings() : base()
        {
        }
    }
}
