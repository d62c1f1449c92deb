using System;
using System.Collections.Generic;

namespace cytaRia
{
    /// <summary>
    /// Process-wide registry of services, one instance per service type.
    /// </summary>
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Registers the service under T; a later registration under the same type replaces it.
        /// </summary>
        public static void Register<T>(T service) where T : class
        {
            lock (services)
            {
                services[typeof(T)] = service;
            }
        }

        /// <summary>
        /// Returns the service registered under T, or null when there is none.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            lock (services)
            {
                object service;
                return services.TryGetValue(typeof(T), out service) ? (T)service : null;
            }
        }

        /// <summary>
        /// Returns the service registered under T and throws when there is none.
        /// </summary>
        public static T GetRequiredService<T>() where T : class
        {
            T service = GetService<T>();
            if (service == null)
            {
                throw new InvalidOperationException("No service of type " + typeof(T).FullName + " is registered.");
            }
            return service;
        }
    }
}
