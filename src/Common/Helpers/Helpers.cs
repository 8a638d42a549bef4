using System;
using ValteMex.InformationService.Contract2;

namespace ValteMex.NPM.Common.Helpers
{
    /// <summary>
    /// Reads stored numbers as enum values.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// The enum value of the number, or defaultValue when the enum does not define it.
        /// </summary>
        public static T TryParse<T>(int value, T defaultValue) where T : struct
        {
            return Enum.IsDefined(typeof(T), value) ? (T)Enum.ToObject(typeof(T), value) : defaultValue;
        }
    }

    /// <summary>
    /// Reads values of indication property bags.
    /// </summary>
    public static class PropertyBagExtensions
    {
        /// <summary>
        /// The value under the key when it is there and of type T, else default(T).
        /// </summary>
        public static T TryGet<T>(this PropertyBag bag, string key)
        {
            object value;
            return bag.TryGetValue(key, out value) && value is T ? (T)value : default(T);
        }
    }
}
