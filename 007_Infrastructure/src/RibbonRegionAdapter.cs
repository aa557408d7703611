/*
 * Maps a Prism region onto a Ribbon, placing each added view in a RibbonPanel inside a group
 * inside a tab. A view whose data context implements IRibbonContent goes to the tab and group that
 * it names. Any other view goes to the Home tab's General group. Missing tabs, groups and panels
 * are created, so views that name the same tab and group share one panel.
 */
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Windows.Controls.Ribbon;

namespace Infrastructure
{
	public class RibbonRegionAdapter : RegionAdapterBase<Ribbon>
	{		
		public RibbonRegionAdapter(IRegionBehaviorFactory factory)
			: base(factory)
		{			
		}

		protected override void Adapt(IRegion region, Ribbon regionTarget)
		{
			region.Views.CollectionChanged += (sender, e) =>
				{
					switch (e.Action)
					{
						case NotifyCollectionChangedAction.Add:
							foreach (FrameworkElement element in e.NewItems)
							{
								var tab = default( RibbonTab);
								var group = default( RibbonGroup);
								var panel = default( RibbonPanel);

								if (element.DataContext is IRibbonContent)
								{
									var content = (IRibbonContent)element.DataContext;
									// Tabs are matched by Label with SingleOrDefault, which throws
									// if two tabs share that label.
									tab = regionTarget.Tabs
										.Where(n => n.Label == content.Tab)
										.SingleOrDefault();

									// Groups are matched on the LabelTitle of their RibbonCommand.
									// A newly found tab may have no match, and a new tab has no
									// groups, so the group stays null and is created below.
									if (tab != null)
										group = tab.Groups
											.Where(n => n.Command != null && n.Command is RibbonCommand && ((RibbonCommand)n.Command).LabelTitle == content.Group)
											.FirstOrDefault();

									if (tab == null)
									{
										tab = new RibbonTab {Label = content.Tab};
										regionTarget.Tabs.Add(tab);
									}

									if (group == null)
									{
										group = new RibbonGroup
										{
											Command = new RibbonCommand
											{
												LabelTitle = content.Group
											}
										};
										tab.Groups.Add(group);
									}
								}
								else
								{
									tab = regionTarget.Tabs
										.Where(n => n.Label == "Home")
										.FirstOrDefault();

									if (tab == null)
									{
										tab = new RibbonTab {Label = "Home"};
										regionTarget.Tabs.Add(tab);
									}


									group = tab.Groups
										.Where(n => n.Command is RibbonCommand && ((RibbonCommand)n.Command).LabelTitle == "General")
										.FirstOrDefault();

									if (group == null)
									{
										group = new RibbonGroup
										{
											Command = new RibbonCommand
											{
												LabelTitle = "General"
											}
										};
										tab.Groups.Add(group);
									}
								}

								// The group's only control is reused as the panel; SingleOrDefault
								// throws when the group holds more than one control.
								panel = group.Controls.SingleOrDefault() as RibbonPanel;
								if( panel == null)
								{
									panel = new RibbonPanel();
									group.Controls.Add( panel);
								}
									
								panel.Children.Add(element);
							}
							break;
					}
				};
		}

		protected override IRegion CreateRegion()
		{
			return new AllActiveRegion();
		}
	}
}
