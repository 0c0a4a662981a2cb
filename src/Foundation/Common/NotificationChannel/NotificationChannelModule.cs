/*
 * Connects notification channels to the SDK's service container by registering a session-token
 * value provider and a singleton notification channel service.
 */
using Foundation.Vpn.Sdk;
using Foundation.Common.NotificationChannel.Extensions;
using Foundation.Common.Data;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Implementation <see cref="IServiceModule"/> for integrate within Vpn.Sdk.
    /// </summary>
    public sealed class NotificationChannelModule : IServiceModule
    {
        #region Miembros de IServiceModule Publicos
        /// <inheritdoc />
        public void Register(IServiceRegistrar registrar)
        {
            registrar = registrar.ThrowIfNull(nameof(registrar));

            // The session token starts as Constants.SessionTokenDefaultValue, under
            // Constants.SessionTokenKey.
            registrar.RegisterValueProvider<string, string>(Constants.SessionTokenKey, ValueProvider.Create<string>(Constants.SessionTokenDefaultValue));
            // Maps the open generic INotificationChannelService<> to NotificationChannelService<>.
            registrar.RegisterSingleton(typeof(INotificationChannelService<>), typeof(NotificationChannelService<>));
        }
        #endregion Miembros de IServiceModule Publicos
    }
}
