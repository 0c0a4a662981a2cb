// Stand-in for the VPN SDK's module contract; the real SDK can't be had here.
namespace Foundation.Vpn.Sdk
{
    /// <summary>
    /// A plug-in that the host loads and lets register its services.
    /// </summary>
    public interface IServiceModule
    {
        void Register(IServiceRegistrar registrar);
    }
}
