// Stand-in for the VPN SDK's registration contract; the real SDK can't be had here.
using System;

namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// What a module registers its services and values on.
    /// </summary>
    public interface IServiceRegistrar
    {
        void RegisterValueProvider<TKey, TValue>(TKey key, Func<TValue> provider);

        void RegisterSingleton(Type serviceType, Type implementationType);
    }
}
