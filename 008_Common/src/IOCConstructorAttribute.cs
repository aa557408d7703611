/*
 * Marks the constructor that MEF composition calls, importing its parameters.
 */
using System;
using System.ComponentModel.Composition;

namespace Common
{
    [AttributeUsage(AttributeTargets.Constructor)]
    public class IOCConstructorAttribute : ImportingConstructorAttribute
    {
        public IOCConstructorAttribute() { }
    }
}
