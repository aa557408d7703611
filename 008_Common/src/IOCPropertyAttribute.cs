/*
 * Marks a property or field that MEF fills with one matching export.
 */
using System;
using System.ComponentModel.Composition;

namespace Common
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IOCPropertyAttribute : ImportAttribute
    {
        public IOCPropertyAttribute() { }
    }
}
