/*
 * Wraps a named ProfilerMarker, built only through Create, and forwards Begin and End to it; name
 * reads back the marker's trimmed name.
 */
namespace MelreTra.Profiling
{
    public sealed class CustomSampler
    {
        private readonly ProfilerMarker _marker;

        public string name => _marker.name;

        private CustomSampler(string name)
        {
            _marker = new ProfilerMarker(name);
        }

        public static CustomSampler Create(string name)
        {
            return new CustomSampler(name);
        }

        public void Begin()
        {
            _marker.Begin();
        }

        public void End()
        {
            _marker.End();
        }
    }
}
