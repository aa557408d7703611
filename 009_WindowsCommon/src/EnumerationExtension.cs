/*
 * XAML markup extension that turns an enum type into an array of EnumerationMember items. Each
 * item pairs a value with its DescriptionAttribute text, or with its name when the field has no
 * such attribute, ready for binding to a list control.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;

namespace WindowsCommon
{
    public class EnumerationExtension : MarkupExtension
    {
        private Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            if (enumType == null)
                throw new ArgumentNullException("enumType");

            EnumType = enumType;
        }

        public Type EnumType
        {
            get { return this._enumType; }
            private set
            {
                if (this._enumType == value)
                    return;

                // Nullable enum types are accepted. The underlying type is checked and stored, so
                // ProvideValue lists the enum's members.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                // Non-enum types throw here, so ProvideValue can rely on EnumType being an enum.
                if (enumType.IsEnum == false)
                    throw new ArgumentException("Type must be an Enum.");

                this._enumType = enumType;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Enum.GetValues returns the values sorted by their numeric value, which sets the
            // order of the list.
            var enumValues = Enum.GetValues(EnumType);

            return (from object enumValue in enumValues
                    select new EnumerationMember
                    {
                        Value = enumValue,
                        Description = GetDescription(enumValue)
                    }).ToArray();
        }

        private string GetDescription(object enumValue)
        {
            // Looks up the field by the value's name; only attributes declared directly on that
            // field count.
            var descriptionAttribute = EnumType.GetField(enumValue.ToString())
                .GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;

            return descriptionAttribute != null
                ? descriptionAttribute.Description
                : enumValue.ToString();
        }

        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }
    }
}
