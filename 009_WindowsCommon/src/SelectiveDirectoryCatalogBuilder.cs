/*
 * Builds a MEF catalog from the files in one directory that match a wildcard include mask, leaving
 * out each file whose name matches any exclude mask. Each kept file gets its own DirectoryCatalog,
 * searched with its bare file name as pattern, and all of them are joined into one
 * AggregateCatalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;

using System.Text.RegularExpressions;
using System.IO;


namespace WindowsCommon 
{
	public class SelectiveDirectoryCatalogBuilder 
	{

		string IncludeMask;
		IEnumerable<string> ExcludeMasks;
		string Path;

		public SelectiveDirectoryCatalogBuilder(string path, string includeMask, IEnumerable<string> excludeMasks)
		{
			Path = path;
			IncludeMask = includeMask;
			ExcludeMasks = excludeMasks;
		}

		/// <summary>
		/// Builds the catalog.  Containts aggregate catalog of all assemblies in the include mask; not containing an exclude mask.
		/// </summary>
		public ComposablePartCatalog BuildCatalog()
		{
			var cList = new List<DirectoryCatalog>();

			// Wildcards become regexes, so "*.Tests.dll" turns into ".*[.]Tests[.]dll"; with no
			// anchors, a mask matches anywhere in the file name.
			var excluders = ExcludeMasks.Select(r => new Regex(r.Replace(".", "[.]").Replace("*", ".*").Replace("?", "."))).ToList();

			Func<string, bool> isExcluded = testString => excluders.Any(e => e.IsMatch(testString));

			var files = Directory.GetFiles(Path, IncludeMask);
			foreach (var f in files)
			{
				string fn;
				
				fn = f.IndexOf("\\") != -1 ? f.Substring(f.LastIndexOf("\\") + 1) : f;
				
				if (!isExcluded(fn))
				{
					cList.Add(new DirectoryCatalog(Path, fn));
				}
			}

			return(new AggregateCatalog(cList));
		}

	}
}
