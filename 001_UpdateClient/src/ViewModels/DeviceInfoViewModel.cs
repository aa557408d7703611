using System.ComponentModel.Composition;
using Infrastructure;

namespace UpdateClient.ViewModels
{
    /// <summary>
    /// View model of DeviceInfoView, the shell's panel that holds the regions the modules fill.
    /// </summary>
    [Export]
    public class DeviceInfoViewModel : PrismBurnViewModel
    {
    }
}
