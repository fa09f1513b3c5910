using System.Collections.Generic;
using System.ComponentModel;

namespace Nito.Mvvm
{
    /// <summary>
    /// A cache of <see cref="PropertyChangedEventArgs"/> instances.
    /// </summary>
    public sealed class PropertyChangedEventArgsCache
    {
        /// <summary>
        /// The singleton instance of the <see cref="PropertyChangedEventArgsCache"/>.
        /// </summary>
        public static PropertyChangedEventArgsCache Instance { get; } = new PropertyChangedEventArgsCache();

        /// <summary>
        /// The cache of event args.
        /// </summary>
        private readonly Dictionary<string, PropertyChangedEventArgs> _cache = new Dictionary<string, PropertyChangedEventArgs>();

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyChangedEventArgsCache"/> class.
        /// </summary>
        private PropertyChangedEventArgsCache()
        {
        }

        /// <summary>
        /// Gets a cached instance of <see cref="PropertyChangedEventArgs"/> with the specified <paramref name="propertyName"/>. This method is safe to call from any thread.
        /// </summary>
        /// <param name="propertyName">The property name. This may not be <c>null</c>.</param>
        /// <returns>A cached instance of <see cref="PropertyChangedEventArgs"/> with the specified <paramref name="propertyName"/>.</returns>
        public PropertyChangedEventArgs Get(string propertyName)
        {
            // The lock makes Get callable from any thread. A Dictionary does not support
            // concurrent writes.
            lock (_cache)
            {
                PropertyChangedEventArgs ret;
                // Each name maps to one instance for the life of the process. Entries are never
                // removed, so the cache grows with the number of distinct names. A null name
                // throws here.
                if (_cache.TryGetValue(propertyName, out ret))
                {
                    return ret;
                }

                ret = new PropertyChangedEventArgs(propertyName);
                _cache.Add(propertyName, ret);
                return ret;
            }
        }
    }
}
