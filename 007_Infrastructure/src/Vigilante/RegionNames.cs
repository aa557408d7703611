/*
 * Holds region name strings, each equal to its field name, for keyed lookups such as
 * IRegionManager.Regions[name].
 */
namespace Vigilante
{
	public static class RegionNames
	{
		public static string RibbonRegion = "RibbonRegion";
		public static string MainDocumentRegion = "MainDocumentRegion";
		public static string InspectorToolbarRegion = "InspectorToolbarRegion";
		public static string PropertiesToolbarRegion = "PropertiesToolbarRegion";
		public static string StatusBarRegion = "StatusBarRegion";
		public static string OutputRegion = "OutputRegion";
	}
}
