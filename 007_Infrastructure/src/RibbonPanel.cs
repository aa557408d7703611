/*
 * A WrapPanel that also implements IRibbonControl, with no behavior of its own.
 */
using System.Windows.Controls;
using Microsoft.Windows.Controls.Ribbon;

namespace Infrastructure
{
	public class RibbonPanel : WrapPanel, IRibbonControl
	{
		public RibbonPanel()
		{
		}
	}
}
