/*
 * Shows the store page in a CefSharp browser whose address comes from Site. A navigate message
 * only sets Site, and the property-changed handler loads it at once if the browser is ready. If
 * the browser is not ready yet, the initialization handler loads whatever Site holds at that
 * moment, so an early address is not lost. Script, object-binding and shutdown messages act on the
 * same control.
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
using Vigilante.Core.Events;
using Vigilante.Core.Events.WebView;
using System;

namespace WebViewModule.ViewModels
{
	/// <summary>This is a simple ViewModel that will expose the Site to display in a WebBrowser.</summary>
	[Export]
	public class StoreWebViewModel : PrismBurnViewModel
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

		private WebView web;
		/// <summary>
		/// Looks up the child named "Web" on first access and caches it in the field.
		/// </summary>
		protected WebView Web
		{
			get
			{
				if (web == null)
					web = UIHelper.FindChild<WebView>(View, "Web");

				return web;
			}
		}

		private readonly IEventAggregator Eventor;

		private readonly IRegionManager RegionManager;

		[ImportingConstructor]
		public StoreWebViewModel(IEventAggregator eventAggregator, IRegionManager regionManager)
		{
			Eventor = eventAggregator;
			RegionManager = regionManager;

			ViewDatabound += StoreWebViewModel_ViewDatabound;

			PropertyChanged += (sender, args) =>
			{
				// Tests the field rather than the property so that a Site change before binding
				// does not start the lookup.
				if (args.PropertyName == "Site" && web != null && Web.IsBrowserInitialized)
				{
					Web.Load(Site);
					ShowDevTools();
				}
			};

			Eventor.GetEvent<RequestNavigateStore>().Subscribe(uri =>
			{
				Site = uri.ToString();
			});

			Eventor.GetEvent<RequestAttachJavaScriptToStore>().Subscribe(js => { Web.ExecuteScript(js); });

			Eventor.GetEvent<RequestRegisterJsObjectToStore>().Subscribe(jso =>
			{
				Web.RegisterJsObject(jso.Name, jso.BoundObject);
			});

			Eventor.GetEvent<AppShutdown>().Subscribe(_ =>
			{ 
				// Disposal is marshalled to the UI thread, where the control was created.
				Execute.OnUIThread(() => Web.Dispose()); 
			});
		}

		#region Setup

		private void ShowDevTools()
		{
			if ((ConfigurationManager.AppSettings["ShowBrowserDebugTools"] ?? "false") == "true")
			{
				Web.ShowDevTools();
			}
		}

		void StoreWebViewModel_ViewDatabound()
		{
			// Assigns the field directly, replacing any lookup cached earlier through the
			// property.
			web = UIHelper.FindChild<WebView>(View, "Web");

			web.PropertyChanged += (sender, args) =>
			{
				// A blank Site is skipped. For example, a Site set while loading is picked up here
				// once the flag changes.
				if (args.PropertyName == "IsBrowserInitialized" && !string.IsNullOrWhiteSpace(Site))
				{
					Web.Load(Site);
					ShowDevTools();
				}
			};
		}

		#endregion

		public void Loaded()
		{

		}
	}
}
