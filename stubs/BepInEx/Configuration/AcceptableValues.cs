// Stand-in for BepInEx's acceptable-value limits (a range or a list), which clamp a setting and describe it in the file.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        /// <summary>
        /// BepInEx's base also declares an abstract IsValid, so every limit there answers it; here
        /// only AcceptableValueList has one.
        /// </summary>
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Null bounds fail here inside CompareTo, while BepInEx rejects them first with
            // ArgumentNullException.
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {Text(MinValue)} to {Text(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
            {
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            }
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        /// <summary>A value not in the list (compared exactly) becomes the first entry.</summary>
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => Text(x)));
    }
}
