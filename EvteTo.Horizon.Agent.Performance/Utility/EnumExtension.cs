using System;
using System.Reflection;

namespace EvteTo.Horizon.Agent.Performance.Utility
{
    /// <summary>
    /// Maps an external string key onto an enum field for ToEnumValue.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    class EnumKeyAttribute : Attribute
    {
        public EnumKeyAttribute(string key)
        {
            this.Key = key;
        }

        public string Key { get; private set; }
        /// <summary>
        /// Defaults to false, so keys must match exactly unless this is set.
        /// </summary>
        public bool IgnoreCase { get; set; }
    }

    public static class EnumExtension
    {
        /// <summary>
        /// Convert string key to value of specified type enumeration.
        /// </summary>
        /// <typeparam name="T">Enumeration type.</typeparam>
        /// <param name="key">Key to find the associated enum</param>
        /// <returns>Enum value of type T</returns>
        public static T ToEnumValue<T>(this string key)
        {
            // Throws the same way as the non-generic overload when the key matches nothing.
            return (T)(key.ToEnumValue(typeof(T)));   
        }

        /// <summary>
        /// Convert string key to value of specified type enumeration.
        /// </summary>
        /// <param name="key">Key to find the associated enum</param>
        /// <param name="enumType">Enumeration type.</param>
        /// <returns>Enum object (External should cast to enum type)</returns>
        public static object ToEnumValue(this string key, Type enumType)
        {
            // Should be enumeration.
            if (!enumType.IsEnum)
                throw new InvalidOperationException();

            object enumVal = null;

            // GetFields also returns the enum's backing "value__" field, which IsSpecialName
            // filters out.
            foreach (var field in enumType.GetFields())
            {
                if (field.IsSpecialName)
                    continue;

                var attrKeys = field.GetCustomAttributes(typeof(EnumKeyAttribute), false) as EnumKeyAttribute[];
                if (attrKeys == null || attrKeys.Length == 0)
                    continue;

                // The first field whose key matches wins, so duplicate keys resolve to the earlier
                // field.
                if (string.Compare(key, attrKeys[0].Key, attrKeys[0].IgnoreCase) == 0)
                {
                    enumVal = Enum.Parse(enumType, field.Name, true);
                    break;
                }
            }

            // If no key found, use simple convertion.
            if (enumVal == null)
            {
                // Falls back to a case-insensitive parse of a member name or a numeric string. It
                // throws ArgumentException when neither matches and ArgumentNullException when the
                // key is null.
                enumVal = Enum.Parse(enumType, key, true);
            }

            return enumVal;
        }
    }
}
