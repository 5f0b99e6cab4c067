/*
 * Holds a typed counter value under a trimmed category and name, and reports each assignment to
 * Profiler.SetCounterValue as a double.
 */
using System;
using System.Globalization;

namespace MelreTra.Profiling
{
    public sealed class ProfilerCounterValue<T>
        where T : struct, IConvertible
    {
        private T _value;

        public string category { get; }
        public string name { get; }

        public T value
        {
            get => _value;
            set
            {
                _value = value;
                // Converts through IConvertible with the invariant culture, so an int 5 is
                // reported as 5.0; the constructor's initial value is not reported until the first
                // set.
                Profiler.SetCounterValue(category, name, value.ToDouble(CultureInfo.InvariantCulture));
            }
        }

        public ProfilerCounterValue(string category, string name, T initialValue = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(category);
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            var normalizedCategory = category.Trim();
            var normalizedName = name.Trim();

            this.category = normalizedCategory;
            this.name = normalizedName;
            _value = initialValue;
        }
    }
}
