/*
 * A tree of named groups, each holding child groups and name/value settings, serialized to XML as
 * nested SettingsGroup and Setting elements. Paths are resolved one level at a time with a
 * caller-given delimiter. GetGroup splits off the first segment and recurses into the matching
 * child, while GetSetting and ApplySetting split off the last segment as the setting name.
 * ApplySetting creates missing groups and settings, and ApplyObject copies an object's properties
 * into the tree by reflection. AddGroup or SetParent set the Parent links, which are left out of
 * the XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Interfaces;
using System.Xml.Serialization;
using System;

namespace Infrastructure.SettingsManager
{
	[XmlType]
    public class SettingsGroup : ISettingsGroup
    {
        public SettingsGroup()
        {
            SettingsGroups = new List<SettingsGroup>();
            Settings = new List<Setting>();
        }

        public SettingsGroup(string groupName) : this()
        {
            Name = groupName;
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement("SettingsGroup")]
        public List<SettingsGroup> SettingsGroups { get; set; }

        [XmlElement("Setting")]
        public List<Setting> Settings { get; set; }

		[XmlIgnore]
    	public SettingsGroup Parent { get; set; }

    	public void SetParent(ISettingsGroup parent)
    	{
			Parent = parent is SettingsGroup ? (SettingsGroup)parent : null;
    	}

		public ISettingsGroup GetParent()
		{
			return Parent;
		}

		public IEnumerable<ISettingsGroup> GetGroups()
		{
			return SettingsGroups;
		}

		public ISettingsGroup AddGroup(string groupName)
		{
			var subGroup = new SettingsGroup(groupName);
			subGroup.Parent = this;
			SettingsGroups.Add( subGroup);
			return subGroup;
		}

        public bool DeleteGroup(string groupName)
        {
            // Removes every direct child with that name, not just the first, and leaves deeper
            // groups alone; returns false when none matched.
            if (SettingsGroups.RemoveAll( group => group.Name == groupName) > 0)
                return true;

            return false;
        }

		public ISettingsGroup GetGroup(string groupPath, char? delimiter = null)
        {
			if( !delimiter.HasValue)
				return GetGroup(groupPath, string.Empty);

			if( !groupPath.Contains( delimiter.Value))
				return GetGroup(groupPath, string.Empty);

			// With delimiter '/', the path A/B/C splits at the first '/' into A and B/C. The
			// private overload then finds child A and calls A.GetGroup("B/C", '/').
			var ix = groupPath.IndexOf(delimiter.Value);

			var currentGroupPath = groupPath.Substring(0, ix);
			var subGroupPath = groupPath.Substring(ix + 1);

			return GetGroup(currentGroupPath, subGroupPath, delimiter);
        }

		public ISettingsGroup FindSubGroup(string groupName)
		{
			// The search is depth-first and starts with this group itself, so a match deep under
			// the first child is returned before a direct child listed later.
			if (Name == groupName)
				return this;

			foreach (var subGroup in SettingsGroups)
			{
				var group = subGroup.FindSubGroup(groupName);
				if (group != null)
					return group;
			}

			return null;
		}

		public IEnumerable<ISetting> GetSettings()
		{
			return Settings;
		}

		public IEnumerable<ISetting> GetSettings(string settingName)
		{
			foreach (var setting in Settings)
			{
				if (setting.Name == settingName)
					yield return setting;
			}
		}

		public ISetting GetSetting(string settingPath, char? delimiter = null)
		{
			// This call and the one below go to the private one-argument overload, which overload
			// resolution prefers over this optional-parameter form; it scans only this group's own
			// settings.
			if (!delimiter.HasValue)
				return GetSetting(settingPath);

			if (!settingPath.Contains(delimiter.Value))
				return GetSetting(settingPath);

			// The split is at the last delimiter: with '/', the path A/B/x gives group path A/B
			// and setting name x.
			var ix = settingPath.LastIndexOf(delimiter.Value);

			var groupPath = settingPath.Substring(0, ix);
			var settingName = settingPath.Substring(ix + 1);

			var group = GetGroup(groupPath, delimiter);
			
			// A group path that does not exist holds no setting.
			if (group == null)
				return null;
			return group.GetSetting(settingName);
		}

		public void ApplySetting(string settingPath, string value, char? delimiter = null)
		{
			if (!delimiter.HasValue)
			{
				ApplySetting(settingPath, value);
				return;
			}

			if (!settingPath.Contains(delimiter.Value))
			{
				ApplySetting(settingPath, value);
				return;
			}

			var setting = GetSetting(settingPath, delimiter);
			if (setting != null)
			{
				setting.Value = value;
				return;
			}

			var ix = settingPath.LastIndexOf(delimiter.Value);

			var groupNamePath = settingPath.Substring(0, ix);
			var settingName = settingPath.Substring(ix + 1);

			// A missing setting is created, and so is each missing group on its path.
			ISettingsGroup group = this;
			// With '/', the path A/B/x when only A exists finds A, adds B under it, and then
			// creates setting x in B.
			foreach (var groupName in groupNamePath.Split(delimiter.Value))
				group = group.GetGroup(groupName) ?? group.AddGroup(groupName);
			group.ApplySetting(settingName, value);
		}

		/// <summary>
		/// Copies the properties of value into settings. Properties that carry any attribute are
		/// skipped. Nested objects become child groups, and everything else is stored as its
		/// ToString() text, or with no value when null.
		/// </summary>
		public void ApplyObject<T>(string settingPath, T value)
		{
			// A missing group at settingPath is added first.
			if (!string.IsNullOrEmpty(settingPath) && GetGroup(settingPath) == null)
				AddGroup(settingPath);
			// Properties come from the runtime type of value, not from T, so a null value throws
			// here.
			foreach (var property in value.GetType().GetProperties())
			{
				if( property.GetCustomAttributesData().Count() > 0)
					continue;

				// property.GetType() is the PropertyInfo's own type, which always has properties, so
				// the test effectively depends only on the PropertyType checks.
				if (property.GetType().GetProperties().Count() > 0 && typeof(string) != property.PropertyType &&
					typeof(ValueType) != property.PropertyType.BaseType && typeof(Enum) != property.PropertyType.BaseType)
				{
					// The child group is looked up and added under settingPath, or among direct
					// children when it is empty. The recursive call then fills that child group.
					var subGroup = string.IsNullOrEmpty(settingPath) ? GetGroup(property.Name) : GetGroup(settingPath).GetGroup(property.Name);

					if (subGroup == null)
					{
						if (!string.IsNullOrEmpty(settingPath))
						{
							subGroup = GetGroup(settingPath).AddGroup(property.Name);
						}
						else
						{
							subGroup = AddGroup(property.Name);
						}
					}
					
					// The recursive call goes through reflection so that T becomes the property's
					// declared type. The empty path makes the nested object's properties land
					// directly in subGroup.
					var method = subGroup.GetType().GetMethod("ApplyObject");
					var genericMethod = method.MakeGenericMethod(new Type[] { property.PropertyType });
					var subValue = property.GetValue(value, null);
					// Null nested objects are skipped; a null simple value below is stored with no
					// value.
					if (subValue != null)
						genericMethod.Invoke(subGroup, new object[] { string.Empty, subValue });
				}
				else
				{
					// For example, with settingPath Net, an int property Port holding 8080 becomes
					// setting Port = "8080" in the direct child group Net; settingPath is matched
					// as one child name and is not split as a path.
					if (!string.IsNullOrEmpty(settingPath))
					{
						var subGroup = GetGroup(settingPath);

						subGroup.ApplySetting(property.Name, property.GetValue(value, null)?.ToString());
					}
					else
					{
						ApplySetting(property.Name, property.GetValue(value, null)?.ToString());
					}
				}
			}
		}

        public void ClearSettings(string groupPath, char? delimiter = null)
        {
            var group = GetGroup(groupPath, delimiter);
            if (group == null)
                return;

            group.ClearSettings();
        }

        public void ClearSettings()
        {
            Settings.Clear();
        }
        
        public override bool Equals(object obj)
        {
            var group = obj as SettingsGroup;
            if (group == null)
                return false;

            if (Name != group.Name)
                return false;

            // Child groups and settings must be pairwise equal in the same order, compared
            // recursively through these Equals overrides; Parent is not compared.
            if (!SettingsGroups.SequenceEqual(group.SettingsGroups))
                return false;

            if (!Settings.SequenceEqual(group.Settings))
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

		/// <summary>
		/// Only the first child named groupName is searched. If that child lacks the rest of the
		/// path, the result is null even when a later child with the same name has it.
		/// </summary>
		private ISettingsGroup GetGroup(string groupName, string subGroupPath, char? delimiter = null)
		{
			foreach (var subGroup in SettingsGroups)
			{
				if (subGroup.Name == groupName)
				{
					if (string.IsNullOrEmpty(subGroupPath))
						return subGroup;
					else
						return subGroup.GetGroup(subGroupPath, delimiter);
				}
			}

			return null;
		}

		private ISetting GetSetting(string settingName)
		{
			foreach (var setting in Settings)
			{
				if (setting.Name == settingName)
					return setting;
			}

			return null;
		}

		private void ApplySetting(string settingName, string value)
		{
			// Updates the first setting with that name or appends a new one, so this path never
			// adds a duplicate name.
			foreach (var setting in Settings)
			{
				if (setting.Name == settingName)
				{
					setting.Value = value;
					return;
				}
			}

			Settings.Add(new Setting(settingName, value));
		}
	}
}
