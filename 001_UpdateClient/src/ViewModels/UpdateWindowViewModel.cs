using Microsoft.Practices.Prism.Regions;
using System.ComponentModel.Composition;
using Vigilante.Core.Events;


namespace UpdateClient.ViewModels
{
    /// <summary>
    /// NonShared, so each import gets a new instance.
    /// </summary>
    [Export]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    public class UpdateWindowViewModel
    {
        private readonly IRegionManager RegionManager;

        /// <summary>
        /// Keeps the region manager for region navigation; no region is used yet.
        /// </summary>
        public UpdateWindowViewModel(IRegionManager regionManager)
        {
            RegionManager = regionManager;
        }
    }
}
