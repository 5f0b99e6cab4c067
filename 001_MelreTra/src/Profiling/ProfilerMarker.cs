/*
 * Defines a marker that opens and closes Profiler samples under a trimmed category and name, plus
 * a disposable scope that closes a sample by its token. Auto returns that scope for a using block,
 * while Begin and End must be paired by the caller.
 */
using System;

namespace MelreTra.Profiling
{
    public readonly struct ProfilerMarker
    {
        public string category { get; }
        public string name { get; }

        public ProfilerMarker(string name)
            : this("Scripts", name)
        {
        }

        public ProfilerMarker(string category, string name)
        {
            // Null throws ArgumentNullException and empty or whitespace-only text throws
            // ArgumentException before trimming, so " Load " is stored as "Load".
            ArgumentException.ThrowIfNullOrWhiteSpace(category);
            ArgumentException.ThrowIfNullOrWhiteSpace(name);

            var normalizedCategory = category.Trim();
            var normalizedName = name.Trim();

            this.category = normalizedCategory;
            this.name = normalizedName;
        }

        public ProfilerScope Auto() => Profiler.BeginSample(category, name);

        public void Begin()
        {
            Profiler.BeginSample(category, name);
        }

        public void End()
        {
            Profiler.EndSample();
        }
    }

    public readonly struct ProfilerScope : IDisposable
    {
        private readonly long _token;
        private readonly Profiler.RecorderRegistration _registration;

        internal ProfilerScope(long token, Profiler.RecorderRegistration registration)
        {
            _token = token;
            _registration = registration;
        }

        public void Dispose()
        {
            // The null-conditional calls make disposing a default scope, whose registration is
            // null, do nothing.
            _registration?.Recorder?.EndSample(_token);
        }
    }
}
