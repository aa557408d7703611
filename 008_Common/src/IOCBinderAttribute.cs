/*
 * Marks a class as a MEF export and records the contract type and the lifetime policy for the
 * binder.
 */
using System;
using System.ComponentModel.Composition;

namespace Common
{
    public class IOCBinderAttribute : ExportAttribute
    {
        public IOCBinderPolicy BinderPolicy { get; private set; }
        public Type ContractType { get; private set; }


        /// <summary>
        /// A null contract type leaves the export under the decorated class's own type; the policy
        /// defaults to SINGLETON.
        /// </summary>
        public IOCBinderAttribute()
            : this(null, IOCBinderPolicy.SINGLETON)
        {
        }


        public IOCBinderAttribute(IOCBinderPolicy binderPolicy)
            : this(null, binderPolicy)
        {
        }


        public IOCBinderAttribute(Type type, IOCBinderPolicy binderPolicy = IOCBinderPolicy.SINGLETON)
            : base (type)
        {
            ContractType = type;
            BinderPolicy = binderPolicy;
        }
    }
}
