using System;

namespace MelreTra
{
    /// <summary>
    /// A relative subtree within the runtime resource namespace.
    ///
    /// Paths passed to a folder are resolved relative to it.
    /// </summary>
    public sealed class ResourceFolder
    {
        public string Name { get; }

        public ResourceFolder(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            // Name must be one relative segment. Separators, drive colons and dot segments are
            // rejected before any path is combined with it.
            if (name is "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0)
                throw new ArgumentException(
                    "A resource folder name must be one relative path segment.",
                    nameof(name));
            Name = name;
        }

        public T Load<T>(string path) where T : class
            => ResourceLoader.Load<T>(path, Name);

        public object Load(string path, Type type)
        {
            ArgumentNullException.ThrowIfNull(type);
            return ResourceLoader.Load(path, type, Name);
        }

        public string FindPath(string path) => ResourceLoader.Resolve(path, Name);
    }
}
