using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace System.Web.Script.Serialization
{
    /// <summary>
    /// Converter contract declared in the System.Web namespace so serializer code compiles under
    /// the Client Profile.
    /// </summary>
    public abstract class JavaScriptConverter
    {
        public abstract IEnumerable<Type> SupportedTypes { get; }
        public abstract object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer);
        public abstract IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer);
    }
}
