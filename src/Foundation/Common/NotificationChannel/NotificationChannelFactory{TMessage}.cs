/*
 * Caches one NotificationChannel<TMessage> per underlying TCP channel, builds it lazily on first
 * request and drops it from the cache when Return is called. Each closed type such as
 * NotificationChannelFactory<A> has its own static logger and dictionary, so the same TCP channel
 * gets a separate notification channel for every message type.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Foundation.Common.NotificationChannel.Extensions;
using NLog;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Fabrica de canales de notificaciones.
    /// </summary>
    /// <typeparam name="TMessage">Tipo de mensajes manejados por el canal.</typeparam>
    public static class NotificationChannelFactory<TMessage>
        where TMessage : MessageBase
    {
        #region Constantes Statis
        private static readonly ILogger Logger;
        private static readonly ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationChannel<TMessage>>> Channels;
        #endregion Constantes Statis

        #region Constructores Statics
        static NotificationChannelFactory()
        {
            Logger = LogManager.GetCurrentClassLogger();
            Channels = new ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationChannel<TMessage>>>();
        }
        #endregion Constructores Statics

        #region Miembros Estaticos Publicos
        /// <summary>
        /// Metodo para obtener o crear un canal de notificaciones.
        /// </summary>
        /// <param name="notificationChannel">Canal TCP subyacente.</param>
        /// <returns><see cref="NotificationChannel{TMessage}"/> para el canal dado.</returns>
        public static NotificationChannel<TMessage> GetOrCreate(INotificationTcpChannel notificationChannel)
        {
            notificationChannel.ThrowIfNull(nameof(notificationChannel));

            // Because of the Lazy wrapper, a racing GetOrAdd may create an extra Lazy that is
            // never used, but only the stored one's Value runs the constructor.
            return Channels.GetOrAdd(notificationChannel, e =>
            {
                Logger.Trace(CultureInfo.InvariantCulture, "Creating {0} for channel {1}", nameof(NotificationChannel<TMessage>), e.EndPoint);
                return new Lazy<NotificationChannel<TMessage>>(() => new NotificationChannel<TMessage>(e));
            }).Value;
        }
        #endregion Miembros Estaticos Publicos

        #region Miembros Estaticos Internos
        internal static void Return(NotificationChannel<TMessage> e)
        {
            // Looks up the key through e.UnderlyingChannel; when that key is absent, the cache is
            // left unchanged.
            Channels.TryRemove(e.UnderlyingChannel, out _);
        }
        #endregion
    }
}
