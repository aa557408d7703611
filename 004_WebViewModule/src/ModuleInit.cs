using System.ComponentModel.Composition;
using Infrastructure;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using WebViewModule.ViewModels;

namespace WebViewModule
{
	/// <summary>Prism will look for any exported Type that implements IModule and wire it up.</summary>
	[ModuleExport("WebViewModule", typeof(ModuleInit))]
	public class ModuleInit : IVigilanteModule
	{
		/// <summary>The main UI will export an IRegionManager for me to use.</summary>
		private readonly IRegionManager RegionManager;

		/// <summary>Constructor</summary>
		[ImportingConstructor]
		public ModuleInit(IRegionManager regionManager)
		{
			RegionManager = regionManager;
		}

		/// <summary>
		/// Registers the two view factories with their regions. Each factory runs when its region
		/// needs the view, so nothing is built here.
		/// </summary>
		public void Initialize()
		{
			//wire us up

			RegionManager.RegisterViewWithRegion("WebViewRegion", () => PrismBurn.NewView<StoreWebViewModel>());
			// The store pane and the registration pane use separate regions, so each gets its own
			// view model and browser.
			RegionManager.RegisterViewWithRegion("WebViewRegion2", () => PrismBurn.NewView<RegistrationWebViewModel>());
		}

		public void Shutdown()
		{
		}
	}
}
