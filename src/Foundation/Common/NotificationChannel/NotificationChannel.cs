/*
 * Turns a TCP notification channel into an observable of typed messages. The constructor attaches
 * an observer to the JObject stream that NotificationChannelFactory.GetOrCreate gives for that
 * channel. Each JObject is converted with ToObject and passed to this channel's own observers,
 * while errors and completion from the source are only logged at trace level. Dispose detaches
 * that observer and hands the channel back to the generic factory.
 */
using System;
using System.Globalization;
using System.Threading;
using AnonymousObservers;
using Foundation.Common.NotificationChannel.Extensions;
using Newtonsoft.Json.Linq;
using NLog;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Typed notification channel: takes each JSON message of a TCP channel, turns it into a
    /// <typeparamref name="TMessage"/> and hands it to its observers.
    /// </summary>
    /// <typeparam name="TMessage">Tipo de mensajes manejados por el canal.</typeparam>
    public sealed class NotificationChannel<TMessage> : ObservableBase<TMessage>, IDisposable
        where TMessage : MessageBase
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly INotificationTcpChannel underlyingChannel;
        private AnonymousObserver<JObject> messageSource;

        internal NotificationChannel(INotificationTcpChannel e)
        {
            underlyingChannel = e.ThrowIfNull(nameof(e));
            messageSource = new AnonymousObserver<JObject>(NotificationChannelFactory.GetOrCreate(e),
                OnIncomingMessage, OnError, OnCompleted);
        }

        internal INotificationTcpChannel UnderlyingChannel
        {
            get { return underlyingChannel; }
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose detach the source observer, even
            // when two threads race; any later call finds null.
            Interlocked.Exchange(ref messageSource, null)?.Dispose();
            NotificationChannelFactory<TMessage>.Return(this);
        }

        private void OnIncomingMessage(JObject message)
        {
            OnMessageReceived(message.ToObject<TMessage>());
        }

        private void OnError(Exception e)
        {
            Logger.Trace(CultureInfo.InvariantCulture, e);
        }

        private void OnCompleted()
        {
            Logger.Trace(CultureInfo.InvariantCulture, "Completed");
        }
    }
}
