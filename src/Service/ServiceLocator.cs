using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Tekla.Technology.Licenses.Service
{
    /// <summary>
    /// Holds the program's singleton services. Each one is made on its first Resolve, on the
    /// calling thread, through its public constructor with every parameter resolved from the
    /// registrations, so registrations may come in any order.
    /// </summary>
    public static class ServiceLocator
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<Type, Type> _registrations = new Dictionary<Type, Type>();
        private static readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public static void RegisterSingleton<TInterface, TImplementation>() where TImplementation : TInterface
        {
            lock (_lock)
            {
                _registrations[typeof(TInterface)] = typeof(TImplementation);
                _instances.Remove(typeof(TInterface));
            }
        }

        public static T Resolve<T>()
        {
            lock (_lock)
            {
                return (T)Resolve(typeof(T));
            }
        }

        private static object Resolve(Type type)
        {
            object instance;
            if (_instances.TryGetValue(type, out instance))
                return instance;

            Type implementation;
            if (!_registrations.TryGetValue(type, out implementation))
                throw new InvalidOperationException("No service is registered for " + type.FullName + ".");

            ConstructorInfo constructor = implementation.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            object[] arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray();
            instance = constructor.Invoke(arguments);
            _instances[type] = instance;
            return instance;
        }
    }
}
