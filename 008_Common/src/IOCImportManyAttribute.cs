/*
 * Marks a property, field or parameter to receive every MEF export of its contract.
 */
using System;
using System.ComponentModel.Composition;

namespace Common
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class IOCImportManyAttribute : ImportManyAttribute
    {
        public IOCImportManyAttribute() { }
    }
}
