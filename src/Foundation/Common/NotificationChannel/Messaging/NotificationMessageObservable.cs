/*
 * Turns raw byte messages from a notification TCP channel into JSON objects for subscribers. The
 * first Subscribe lazily attaches one byte-level observer to the channel, and the last Unsubscribe
 * detaches it again. Each payload is decoded as UTF-8 and parsed as a JObject. It is handed to
 * OnMessageReceived only if it has an "it" member; empty, unparsable or incomplete messages are
 * logged and dropped. Dispose removes all subscribers, releases the byte observer and returns this
 * instance to NotificationChannelFactory.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Foundation.Common;
using Foundation.Common.NotificationChannel;
using NLog;
using Newtonsoft.Json.Linq;

namespace Foundation.Common.NotificationChannel.Messaging
{
    internal sealed class NotificationMessageObservable : ObservableBase<JObject>, IDisposable
    {
        private static readonly NLog.ILogger Logger;
        /// <summary>
        /// The single byte-level observer attached to the channel, or null while detached. It is
        /// swapped with Interlocked so that Subscribe, Unsubscribe and Dispose hand its disposal to
        /// exactly one caller.
        /// </summary>
        private AnonymousObservers.AnonymousObserver<byte[]> _incomingMessageSource;
        private bool _disposed;
        private readonly INotificationTcpChannel _underlyingChannel;
        public NotificationMessageObservable(INotificationTcpChannel e)
        {
            _underlyingChannel = e.VerifyArgumentIsNotNull(
                nameof(e));
        }
        internal INotificationTcpChannel UnderlyingChannel
        {
            get { return (_underlyingChannel); }
        }
        private void OnIncomingMessage(byte[] e)
        {
            e.VerifyArgumentIsNotNull(
                nameof(e));

            // Zero-length payloads are dropped before decoding and are never parsed.
            if (e.Length == 0)
            {
                Logger.Warn(CultureInfo.InvariantCulture,
                    "Ignoring an empty message.");
                return;
            }

            var message = Encoding.UTF8.GetString(e);
            Logger.Info(CultureInfo.InvariantCulture,
                "Processing an incoming message:\n{0}", message);

            JObject o;
            try {
                o = JObject.Parse(message); }
            catch (Newtonsoft.Json.JsonReaderException x) {
                Logger.Error(x, CultureInfo.InvariantCulture,
                    "Failed to parse an incoming message:\n{0}.",
                    message);
                return; }
            catch (Exception x) {
                Logger.Error(x, CultureInfo.InvariantCulture,
                    "Failed to parse an incoming message:\n{0}.",
                    message);
                return;
            }
            // Only the presence of "it" is checked; its value is not inspected.
            if (!o.TryGetValue("it", out var _))
            {
                Logger.Error(CultureInfo.InvariantCulture,
                    "An incoming message does not contain the required 'it' member.");
                return;
            }
            OnMessageReceived(o);
        }
        private void OnError(Exception e)
        {
            Logger.Trace(CultureInfo.InvariantCulture, e);
        }

        private void OnCompleted()
        {
            Logger.Trace(CultureInfo.InvariantCulture, "Completed");
        }

        public void Dispose()
        {
            // Repeated calls return here, so the factory receives this instance only once per
            // disposal.
            if (_disposed) { return; }
            _disposed = true;
            ForceUnsubscribeAll();
            // Exchanging to null means whichever of Dispose or Unsubscribe takes the observer
            // first disposes it.
            var incomingMessageSource = Interlocked.Exchange(ref _incomingMessageSource,
                null);
            incomingMessageSource?.Dispose();
            Foundation.Common.NotificationChannel.NotificationChannelFactory.Return(this);
        }

        public override IDisposable Subscribe(IObserver<JObject> observer)
        {
            ThrowIfDisposed();
            // This cheap read skips allocating a new observer when one is already attached.
            if (Interlocked.CompareExchange(ref _incomingMessageSource, null, null) == null)
            {
                var newObserverSource = new AnonymousObservers.AnonymousObserver<byte[]>(
                    UnderlyingChannel, OnIncomingMessage,
                    OnError, OnCompleted);
                var observerSource = Interlocked.CompareExchange(
                    ref _incomingMessageSource, newObserverSource, null);
                // Another caller installed its observer first, so the one created here is disposed
                // and only one stays attached to the channel.
                if (observerSource != null)
                {
                    newObserverSource.Dispose();
                }
            }
            return (base.Subscribe(observer));
        }

        protected override void Unsubscribe(IObserver<JObject> observer)
        {
            base.Unsubscribe(observer);
            // Once the last observer leaves, the channel observer is released; a later Subscribe
            // creates a fresh one.
            if (Observers.IsEmpty)
            {
                var observerSource = Interlocked.Exchange(ref _incomingMessageSource,
                    null);
                observerSource?.Dispose();
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed) { throw new ObjectDisposedException(GetType().FullName); }
        }
        static NotificationMessageObservable()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }
    }
}
