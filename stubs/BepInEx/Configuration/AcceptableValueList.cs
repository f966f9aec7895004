// Working replacement of BepInEx's AcceptableValueList, written for this project's callers.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One of a fixed list of values; a value not in the list is replaced by the first one.
    /// </summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];

        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));

        /// <summary>Example: "# Acceptable values: English, German, Spanish".</summary>
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }
}
