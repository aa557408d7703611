namespace Devices.Common.Xml.Interfaces
{
    /// <summary>The XML pages a vehicle-tuning device reports.</summary>
    public interface IDeviceInfoXml
    {
    }

    public interface IDeviceStatusXml
    {
    }

    public interface IHarleyFileOptionsXml
    {
    }

    public interface IMenuWizardXml
    {
    }
}
