/*
 * Holds MIME content-type strings for form-urlencoded UTF-8 bodies and plain text, beside a second
 * marker attribute of the same name.
 */
using System;

namespace Common.Interfaces
{
    public class IgnoredSettingAttribute : Attribute
    {
        public IgnoredSettingAttribute() { }
    }

    public static class IxravoCloudSessionMimes
    {
        public static readonly String URLENCODED = "application/x-www-form-urlencoded; charset=UTF-8";
        public static readonly String TEXT = "text/plain";
    }
}
