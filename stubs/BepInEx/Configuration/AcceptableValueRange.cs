// Working replacement of BepInEx's AcceptableValueRange, written for this project's callers.
using System;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Values from MinValue to MaxValue, both included; values outside are clamped to the bounds.
    /// </summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be at least minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        /// <summary>Example: "# Acceptable value range: From 1 to 999".</summary>
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }
}
