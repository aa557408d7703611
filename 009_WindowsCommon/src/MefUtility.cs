using System;
using System.Collections.Generic;

using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Configuration;
using System.Reflection;

namespace WindowsCommon
{
    /// <summary>
    /// Provides IOC using the MEF framework .... based off of wpf sample application PRISM [WPF].
    /// </summary>
    /// <remarks>
    /// Nothing much to note. 
    /// </remarks>
    /// <example>
    /// <code>
    /// MefUtility mef = MefUtility.FromAssemblyByType(typeof(ExtendedExportedAssemblyCatalog));
    /// DI.Initialize(mef.Ioc);
    /// MEFContainer = mef.Ioc;
    /// </code>
    /// </example>
    /// <permission cref="MefUtility">Needs to be publicly callable.</permission>
    public class MefUtility
    {
        public CompositionContainer Ioc { get; protected set; }

        protected MefUtility()
        { }

        /// <param name="dllPathMaskPairs">pairs of a directory which contains the files and the type of files to load, usually '*.dll'.
        /// A value in square brackets is looked up in the application settings.</param>
        /// <exclude />
        public MefUtility(params string[] dllPathMaskPairs)
        {
            // Arguments come as (path, mask) pairs, so an odd count is rejected.
            if (dllPathMaskPairs.Length % 2 != 0)
            {
                throw new ArgumentException("MefUtility constructor parameters must be in (<path>,<filemask>) pairs!");
            }
            List<ComposablePartCatalog> dllCatalogs = new List<ComposablePartCatalog>();
            for (int i = 0; i < dllPathMaskPairs.Length; i += 2)
            {
                string dllPath = dllPathMaskPairs[i].Trim();
                if (dllPath.StartsWith("[") && dllPath.EndsWith("]"))
                {
                    // A bracketed value such as "[PluginDir]" is replaced by the app setting of
                    // that name.
                    dllPath = ConfigurationManager.AppSettings[dllPath.Substring(1, dllPath.Length - 2)];
                }
                string dllMask = dllPathMaskPairs[i + 1].Trim();
                if (dllMask.StartsWith("[") && dllMask.EndsWith("]"))
                {
                    dllMask = ConfigurationManager.AppSettings[dllMask.Substring(1, dllMask.Length - 2)];
                }
                // A pair whose setting is missing is skipped rather than failing.
                if (dllPath != null && dllMask != null)
                {
                    dllCatalogs.Add(new DirectoryCatalog(dllPath, dllMask));
                }
            }
            AggregateCatalog agg = new AggregateCatalog(dllCatalogs);
            Ioc = new CompositionContainer(agg);
        }

        public static MefUtility FromAssemblyByType(Type theType, params string[] filters)
        {
            // Only parts in the assembly that defines theType are composed.
            return new MefUtility(){Ioc = new CompositionContainer(new AssemblyCatalog(Assembly.GetAssembly(theType)))};
        }
    }
}
