using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.App
{
    /// <summary>
    /// The program's service registry. A service is found by the type it was registered under, or
    /// else by any type it implements; null when none fits.
    /// </summary>
    public class ServiceContainer : IServiceContainer
    {
        private readonly Dictionary<Type, object> byType = new Dictionary<Type, object>();
        private readonly List<object> services = new List<object>();

        public T GetService<T>() where T : class
        {
            lock (byType)
            {
                object service;
                if (byType.TryGetValue(typeof(T), out service))
                    return (T)service;
                return services.OfType<T>().FirstOrDefault();
            }
        }

        public void AddService<T>(T service) where T : class => Add(typeof(T), service);

        public void AddService(object service) => Add(service?.GetType(), service);

        private void Add(Type type, object service)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            lock (byType)
            {
                byType[type] = service;
                if (!services.Contains(service))
                    services.Add(service);
            }
        }
    }
}
