/*
 * Resolves objects from a MEF CompositionContainer behind the IDI interface. Initialize builds the
 * resolver, assigns it to DILocator.Instance, and composes it into the container as an IDI export,
 * so parts can import the resolver itself. One and New build a contract import for the requested
 * type and take the first export, asking for a shared or non-shared instance. Many returns every
 * matching export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;

using Common;
using Common.Interfaces;

namespace WindowsCommon
{
    /// <summary>
    /// DI uses [Export(<Type>)] [ImportingConstructor] C# attributes to determine types that can be resolved.
    /// </summary>

    public class MefDI : IDI
    {
        private List<string> TagList;
        private CompositionContainer Container;

        public static IDI Initialize(CompositionContainer cc) 
        { 
            IDI idi = new MefDI(cc); 
            DILocator.Instance = idi; 
            CompositionBatch batch = new CompositionBatch(); 
            batch.AddExportedValue<IDI>(idi); 
            cc.Compose(batch); 
            return idi; 
        }

        public MefDI(CompositionContainer svcLocator)
        {
            Container = svcLocator;
            TagList = new List<string>();
        }

        public object One(Type t)
        {
            // ExactlyOne makes GetExports throw when zero or several exports match; Shared
            // requests the container's single instance.
            return Container.GetExports(new ContractBasedImportDefinition(AttributedModelServices.GetContractName(t), AttributedModelServices.GetTypeIdentity(t), null, ImportCardinality.ExactlyOne, 
                false, false, CreationPolicy.Shared)).First().Value;
        }

        /// <summary>
        /// NonShared matches only parts whose export allows a new instance per request. With no
        /// match, First throws InvalidOperationException.
        /// </summary>
        public object New(Type t)
        {
            // Export[(typeof(IService), CreationPolicy = CreationPolicy.NonShared)] <- Register with NonShared to receive a new instance for each request
            return Container.GetExports(new ContractBasedImportDefinition(AttributedModelServices.GetContractName(t), AttributedModelServices.GetTypeIdentity(t), null, 
                ImportCardinality.ZeroOrMore,
                false, false, CreationPolicy.NonShared)).First().Value;
        }

        public IEnumerable<object> Many(Type t)
        {
            // Values are created lazily as the returned sequence is enumerated.
            return Container.GetExports(new ContractBasedImportDefinition(AttributedModelServices.GetContractName(t), AttributedModelServices.GetTypeIdentity(t), null, ImportCardinality.ZeroOrMore, 
                false, false, CreationPolicy.Shared)).Select(a => a.Value);
        }

        public T New<T>()
        {
            // Export[(typeof(IService), CreationPolicy = CreationPolicy.NonShared)] <- Register with NonShared to receive a new instance for each request
            return (T)New(typeof(T));
        }

        public T One<T>()
        {
            // Generic types go through GetExportedValues and take the first result instead of the
            // ExactlyOne lookup.
            if (typeof(T).IsGenericType)
            {
                return Many<T>().First();
            }

            return (T)One(typeof(T));
        }

        public IEnumerable<T> Many<T>()
        {
            return Container.GetExportedValues<T>();
        }
    }
}
