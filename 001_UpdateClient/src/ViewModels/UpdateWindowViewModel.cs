using Microsoft.Practices.Prism.Regions;
using System.ComponentModel.Composition;
using Vigilante.Core.Events;


namespace UpdateClient.ViewModels
{
    /// <summary>
    /// The shell's view model. NonShared, so each import gets a new instance.
    /// </summary>
    [Export]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class UpdateWindowViewModel
    {
        private readonly IRegionManager RegionManager;

        /// <summary>The software update check, shown in the shell's UpdateVM.</summary>
        [Import]
        public UpdateViewModel UpdateVM { get; set; }

        /// <summary>The panel of the modules' regions, shown in the shell's DeviceInfo.</summary>
        [Import]
        public DeviceInfoViewModel DeviceInfo { get; set; }

        /// <summary>
        /// Keeps the region manager for region navigation; no region is used yet.
        /// </summary>
        [ImportingConstructor]
        public UpdateWindowViewModel(IRegionManager regionManager)
        {
            RegionManager = regionManager;
        }
    }
}
