/*
 * Caches notification objects process-wide so that callers share one instance per key. GetOrCreate
 * with an endpoint returns the TCP channel for that address and port, and GetOrCreate with a TCP
 * channel returns that channel's single message observable. Both maps store Lazy wrappers, so even
 * when calls race, the wrapped object is built once per key. The Return overloads drop an entry,
 * and the next GetOrCreate for the same key then builds a fresh instance.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Foundation.Common.NotificationChannel.Extensions;
using NLog;
using Foundation.Common.NotificationChannel.Messaging;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Fabrica de canales de notificaciones.
    /// </summary>
    public static class NotificationChannelFactory
    {
        #region Constantes Statis
        private static readonly ILogger Logger;
        private static readonly ConcurrentDictionary<IPEndPoint, Lazy<NotificationTcpChannel>> TcpNotificationChannels;
        private static readonly ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationMessageObservable>> MessageNotificationChannels;
        #endregion Constantes Statis

        #region Constructores Statics
        static NotificationChannelFactory()
        {
            Logger = LogManager.GetCurrentClassLogger();
            TcpNotificationChannels = new ConcurrentDictionary<IPEndPoint, Lazy<NotificationTcpChannel>>();
            MessageNotificationChannels = new ConcurrentDictionary<INotificationTcpChannel, Lazy<NotificationMessageObservable>>();
        }
        #endregion Constructores Statics

        #region Miembros Estaticos Publicos
        /// <summary>
        /// Metodo para obtener o crear un canal de notificaciones.
        /// </summary>
        /// <param name="endPoint">Endpoint del servidor.</param>
        /// <param name="keepAliveTimeout">Intervalo entre cada mensaje enviado.</param>
        /// <returns><see cref="INotificationTcpChannel"/> para el punto dado.</returns>
        public static INotificationTcpChannel GetOrCreate(IPEndPoint endPoint, TimeSpan keepAliveTimeout)
        {
            endPoint.ThrowIfNull(nameof(endPoint));

            // GetOrAdd may run this factory more than once when threads race, which can log the
            // trace twice, but only one Lazy is stored and only its Value is read, so a single
            // NotificationTcpChannel is constructed.
            return TcpNotificationChannels.GetOrAdd(endPoint, x =>
            {
                Logger.Trace(CultureInfo.InvariantCulture, "Creating {0} for {1}", nameof(NotificationTcpChannel), x);
                // keepAliveTimeout is applied only at creation; a later call for the same endpoint
                // with a different timeout gets the existing channel unchanged.
                return new Lazy<NotificationTcpChannel>(() => new NotificationTcpChannel(x, keepAliveTimeout));
            }).Value;
        }

        /// <summary>
        /// Each TCP channel gets at most one NotificationMessageObservable. Lazy guards construction
        /// the same way as the endpoint overload.
        /// </summary>
        internal static NotificationMessageObservable GetOrCreate(INotificationTcpChannel e)
        {
            e.ThrowIfNull(nameof(e));

            return MessageNotificationChannels.GetOrAdd(e, x =>
            {
                Logger.Trace(CultureInfo.InvariantCulture, "Creating {0} for channel {1}", nameof(NotificationChannel<MessageBase>), x.EndPoint);
                return new Lazy<NotificationMessageObservable>(() => new NotificationMessageObservable(x));
            }).Value;
        }

        internal static void Return(INotificationTcpChannel e)
        {
            e.ThrowIfNull(nameof(e));
            // Removes the entry by the channel's EndPoint; if there is no entry, TryRemove returns
            // false and nothing changes.
            TcpNotificationChannels.TryRemove(e.EndPoint, out _);
        }

        internal static void Return(NotificationMessageObservable e)
        {
            e.ThrowIfNull(nameof(e));
            // The entry is found through UnderlyingChannel, so it is removed only if that property
            // is the channel the observable was cached under.
            MessageNotificationChannels.TryRemove(e.UnderlyingChannel, out _);
        }
        #endregion Miembros Estaticos Publicos
    }
}
