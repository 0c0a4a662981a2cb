// Stand-in for the VPN SDK's service container, which can't be had here: it keeps what modules
// register and resolves a registered service for the host.
using System;
using System.Collections.Generic;

namespace Foundation.Vpn.Sdk
{
    public sealed class ServiceRegistrar : IServiceRegistrar
    {
        private readonly Dictionary<object, Delegate> valueProviders = new Dictionary<object, Delegate>();
        private readonly Dictionary<Type, Type> singletons = new Dictionary<Type, Type>();
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        public void RegisterValueProvider<TKey, TValue>(TKey key, Func<TValue> provider)
        {
            valueProviders[key] = provider;
        }

        public void RegisterSingleton(Type serviceType, Type implementationType)
        {
            singletons[serviceType] = implementationType;
        }

        /// <summary>
        /// Builds the service once, with the constructor arguments given, and hands back the same
        /// instance afterwards. An open generic registration is closed with the arguments of the
        /// requested type.
        /// </summary>
        public TService Resolve<TService>(params object[] arguments)
        {
            var serviceType = typeof(TService);
            lock (instances)
            {
                if (!instances.TryGetValue(serviceType, out var instance))
                {
                    instance = Activator.CreateInstance(ImplementationOf(serviceType), arguments);
                    instances.Add(serviceType, instance);
                }
                return (TService)instance;
            }
        }

        private Type ImplementationOf(Type serviceType)
        {
            if (singletons.TryGetValue(serviceType, out var implementation))
            {
                return implementation;
            }
            if (serviceType.IsGenericType
                && singletons.TryGetValue(serviceType.GetGenericTypeDefinition(), out implementation))
            {
                return implementation.MakeGenericType(serviceType.GetGenericArguments());
            }
            throw new InvalidOperationException("No service is registered for " + serviceType + ".");
        }
    }
}
