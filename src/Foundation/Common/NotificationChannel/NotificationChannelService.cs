using System;
using System.Globalization;
using AnonymousObservers;
using Foundation.Common.NotificationChannel.Extensions;
using NLog;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Raises <see cref="NotificationReceived"/> once for each message of the typed channel over
    /// the TCP channel that the host hands in. The host starts receiving on that channel.
    /// </summary>
    public sealed class NotificationChannelService<TMessage> : INotificationChannelService<TMessage>
        where TMessage : MessageBase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public NotificationChannelService(INotificationTcpChannel channel)
        {
            channel.ThrowIfNull(nameof(channel));
            // The subscription lives as long as the typed channel keeps the observer.
            new AnonymousObserver<TMessage>(NotificationChannelFactory<TMessage>.GetOrCreate(channel),
                OnMessage, OnError, OnCompleted);
        }

        /// <inheritdoc />
        public event ValueEventHandler<TMessage> NotificationReceived;

        private void OnMessage(TMessage message)
        {
            NotificationReceived?.Invoke(this, new ValueEventArgs<TMessage>(message));
        }

        private void OnError(Exception e)
        {
            Logger.Error(e, CultureInfo.InvariantCulture, "Notification channel failed.");
        }

        private void OnCompleted()
        {
            Logger.Trace(CultureInfo.InvariantCulture, "Completed");
        }
    }
}
