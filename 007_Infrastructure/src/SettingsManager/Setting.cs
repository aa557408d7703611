/*
 * A named string value, stored as two XML attributes; XmlSerializer uses the parameterless
 * constructor.
 */
using Common.Interfaces;
using System.Xml.Serialization;

namespace Infrastructure.SettingsManager
{
	[XmlType]
	public class Setting : ISetting
	{
		public Setting()
		{
		}

		public Setting(string name, string value)
		{
			Name = name;
			Value = value;
		}

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string Value { get; set; }

		/// <summary>
		/// Two settings are equal when both Name and Value match by ordinal comparison; any object
		/// that is not a Setting is unequal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var setting = obj as Setting;
			if (setting == null)
				return false;

            if (Name != setting.Name)
                return false;

            if (Value != setting.Value)
                return false;

			return true;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
