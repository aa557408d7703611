/*
 * Hosts a CefSharp browser for the registration page and drives it entirely through event
 * aggregator messages. The browser control is found by name only once the view is databound, so
 * the navigate and register handlers rely on that having happened. A navigate request loads its
 * URL, runs its script and may open the dev tools. Once the browser reports initialization, the
 * control itself is published so other modules can use it.
 */
using Caliburn.Micro;
using Infrastructure;
using Infrastructure.Utility;
using System.ComponentModel.Composition;
using System.Configuration;
using CefSharp.Wpf;

using Microsoft.Practices.Prism.Events;
using IEventAggregator = Microsoft.Practices.Prism.Events.IEventAggregator;
using Microsoft.Practices.Prism.Regions;
using Vigilante.Core.Events.WebView;

namespace WebViewModule.ViewModels
{
	/// <summary>This is a simple ViewModel that will expose the Site to display in a WebBrowser.</summary>
	[Export]
	public class RegistrationWebViewModel : PrismBurnViewModel
	{
		//the url of the site we should display.  Could be a full Uri, or even the Uri of an HTML file.
		private string site;
		public string Site
		{
			get { return site; }
			set
			{
				site = value;
				NotifyOfPropertyChange(() => Site);
			}
		}

		private WebView Web;

		private readonly IEventAggregator Eventor;

		private readonly IRegionManager RegionManager;

		[ImportingConstructor]
		public RegistrationWebViewModel(IEventAggregator eventAggregator, IRegionManager regionManager)
		{
			Eventor = eventAggregator;
			RegionManager = regionManager;

			ViewDatabound += RegistrationWebViewModel_ViewDatabound;

			// The request carries both the URL and the script, and the script is issued right
			// after Load is called.
			Eventor.GetEvent<RequestNavigateAndAttachToRegistration>().Subscribe((request) =>
			{
				Web.Load(request.URL);
				Web.ExecuteScript(request.JavaScript);
				ShowDevTools();
			});

			// Binds a .NET object under the given name so page scripts can reach it.
			Eventor.GetEvent<RequestRegisterJsObjectToRegistration>().Subscribe((jso) =>
			{
				Web.RegisterJsObject(jso.Name, jso.BoundObject);
			});
		}

		#region Setup

		private void ShowDevTools()
		{
			// A missing setting falls back to "false", so dev tools open only when the setting is
			// exactly "true".
			if ((ConfigurationManager.AppSettings["ShowBrowserDebugTools"] ?? "false") == "true")
			{
				Web.ShowDevTools();
			}
		}

		void RegistrationWebViewModel_ViewDatabound()
		{
			Web = UIHelper.FindChild<WebView>(View, "Web");

			Web.PropertyChanged += (sender, args) =>
			{
				// The WebView instance itself is the payload, published on the UI thread.
				if (args.PropertyName == "IsBrowserInitialized")
				{
					Execute.OnUIThread(() => Eventor.GetEvent<NotifyRegistrationViewLoaded>().Publish(Web));
				}
			};
		}

		#endregion

		public void Loaded()
		{

		}
	}
}
