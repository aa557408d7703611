/*
 * Marker attribute with no data; only its presence carries meaning.
 */
using System;

namespace Common
{
    public class IgnoredSettingAttribute : System.Attribute
    {
        public IgnoredSettingAttribute() : base() { }
    }
}
