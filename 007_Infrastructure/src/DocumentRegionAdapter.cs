/*
 * Maps a Prism region onto an AvalonDock DocumentPane. Each added view is wrapped in a
 * DocumentContent that is appended to the pane. When the view's data context implements
 * IDockableContent, the tab takes its title, tooltip and starting visibility from it, and the view
 * model gets OnTabActivated or OnTabDeactivated as the view's IsVisible changes. The other
 * handlers hooked on each view only write the view's name and the event to the console.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using AvalonDock;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Regions;

namespace Infrastructure
{
    [Export(typeof(DocumentRegionAdapter))]
    public class DocumentRegionAdapter : RegionAdapterBase<DocumentPane>
    {
        private readonly IEventAggregator _event;
        public DocumentRegionAdapter(IEventAggregator eventor, IRegionBehaviorFactory regionFactory)
            : base(regionFactory)
        {
            _event = eventor;
        }

        protected override void Adapt(IRegion region, DocumentPane regionTarget)
        {
            region.Views.CollectionChanged += (sender, e) =>
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        foreach (FrameworkElement element in e.NewItems)
                        {
                            // The IsVisibleChanged closure captures this value, so it does not see
                            // later changes to the data context.
                            var dockable = element.DataContext as IDockableContent;
                            element.GotFocus +=  (sender_, e_) => { Console.WriteLine("GotFocus on element " + element.Name); };
                            element.IsVisibleChanged += ( sender_, e_) =>
                                {
                                    if( dockable != null)
                                    {
                                        // Each change of IsVisible calls exactly one of the two:
                                        // true activates and false deactivates.
                                        if( element.IsVisible) dockable.OnTabActivated(); 
                                        else dockable.OnTabDeactivated();
                                    }
                                    Console.WriteLine("IsVIsibleChanged on element " + element.Name);
                                };
                            element.Initialized += (sender_, e_) => Console.WriteLine("Initialized on element " + element.Name);
                            element.LayoutUpdated += (sender_, e_) => Console.WriteLine("LayoutUpdated on element " + element.Name);
                            element.LostFocus +=  (sender_, e_) => Console.WriteLine("LostFocus on element " + element.Name);
                            element.Loaded += ( sender_, e_) => Console.WriteLine("Loaded on element " + element.Name);
                            element.RequestBringIntoView += (sender_, e_) => Console.WriteLine("RequestBringIntoView on element " + element.Name);
                            element.SizeChanged += (sender_, e_) => Console.WriteLine("SizeChanged on element " + element.Name);
                            element.Unloaded += (sender_, e_) => Console.WriteLine("Unloaded on element " + element.Name);

                            var documentContent = new DocumentContent();

                            if( dockable != null)
                            {
                                // The title keeps only the file name, while the tooltip shows the
                                // whole TabName; for example, dir\a.txt gives the title a.txt.
                                documentContent.Title = Path.GetFileName(dockable.TabName);
                                documentContent.ToolTip = dockable.TabName;
                                // Hidden keeps the tab's layout space, unlike Collapsed;
                                // VisibleOnStart false makes the tab start hidden.
                                documentContent.Visibility = dockable.VisibleOnStart ? Visibility.Visible : Visibility.Hidden;
                            }
                            documentContent.Content = element;
                            // Add appends, so tabs follow the order in which views entered the
                            // region, unlike the dockable adapter, which inserts at the front.
                            regionTarget.Items.Add( documentContent);
                        }
                        break;
                }
            };            
        }

        protected override IRegion CreateRegion()
        {
            return new SingleActiveRegion();
        }
    }
}
