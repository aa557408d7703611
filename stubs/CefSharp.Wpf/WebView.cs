// Stand-in for CefSharp.Wpf's WebView (an embedded Chromium browser), which no registry serves.
// A browser is a renderer, so this plain control renders no page: it shows the address it was
// asked to load, keeps the objects registered for the page's scripts and the scripts sent to the
// page, and counts as initialised once it is loaded into a window.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class WebView : ContentControl, INotifyPropertyChanged, IDisposable
    {
        private readonly Dictionary<string, object> jsObjects = new Dictionary<string, object>();
        private readonly List<string> scripts = new List<string>();
        private string address;

        public WebView()
        {
            Loaded += (sender, e) =>
            {
                if (IsBrowserInitialized)
                    return;
                IsBrowserInitialized = true;
                var handler = PropertyChanged;
                if (handler != null)
                    handler(this, new PropertyChangedEventArgs("IsBrowserInitialized"));
            };
        }

        public bool IsBrowserInitialized { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Goes to the page: shows its address; scripts sent before are for the old page.</summary>
        public void Load(string url)
        {
            address = url;
            scripts.Clear();
            Content = url;
        }

        public void ExecuteScript(string script)
        {
            scripts.Add(script);
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            jsObjects[name] = objectToBind;
        }

        /// <summary>Opens a window listing the page's address, registered objects and scripts.</summary>
        public void ShowDevTools()
        {
            var lines = new[] { "Address: " + address }
                .Concat(jsObjects.Select(jsObject => "Object " + jsObject.Key + ": " + jsObject.Value))
                .Concat(scripts.Select(script => "Script: " + script));
            new Window
            {
                Title = "Developer tools",
                Width = 480,
                Height = 320,
                Content = new TextBox { Text = string.Join(Environment.NewLine, lines), IsReadOnly = true }
            }.Show();
        }

        public void Dispose()
        {
            jsObjects.Clear();
            scripts.Clear();
            address = null;
            Content = null;
        }
    }
}
