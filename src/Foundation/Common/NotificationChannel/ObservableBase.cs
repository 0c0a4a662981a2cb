/*
 * Base class for a push-style message source: it keeps a thread-safe map from each observer to its
 * subscription, and derived classes push messages, errors and completion to every registered
 * observer. Subscribe adds an entry and returns a handle whose Dispose calls back into Unsubscribe
 * to remove it. OnMessageReceived hands each message to NotifyObserver, which on an observer
 * failure broadcasts the exception to all observers and rethrows. ForceUnsubscribeAll completes
 * and removes everyone at once.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using NLog;
using System.Linq;
using System.Runtime.CompilerServices;
using Foundation.Common.NotificationChannel.Extensions;

namespace Foundation.Common.NotificationChannel
{
    public abstract class ObservableBase<TMessage> : IObservable<TMessage>
    {
        private static readonly ILogger Logger;

        /// <summary>
        /// Wrapping values in Lazy means that even if GetOrAdd runs its factory twice under
        /// contention, only the stored Lazy is ever read, so one Subscription is created per
        /// observer.
        /// </summary>
        private readonly ConcurrentDictionary<IObserver<TMessage>, Lazy<Subscription>> subscriptions = new ConcurrentDictionary<IObserver<TMessage>, Lazy<Subscription>>();

        protected ConcurrentDictionary<IObserver<TMessage>, Lazy<Subscription>> Observers
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return subscriptions; }
        }

        protected sealed class Subscription : IDisposable
        {
            private readonly IObserver<TMessage> subscribedObserver;
            private readonly Action<IObserver<TMessage>> unsubscribeAction;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public Subscription(IObserver<TMessage> observer, Action<IObserver<TMessage>> onUnsubscribe)
            {
                subscribedObserver = observer.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1568));
                unsubscribeAction = onUnsubscribe.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(3746));
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Dispose()
            {
                // Removes the observer from the owning map; calling Dispose again only repeats a
                // removal that finds nothing.
                unsubscribeAction(subscribedObserver);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ObservableBase()
        {
            Logger = LogManager.GetCurrentClassLogger();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected ObservableBase()
        { }

        [MethodImpl(MethodImplOptions.NoInlining)] 
        public virtual IDisposable Subscribe(IObserver<TMessage> observer)
        {
            observer.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1568));

            Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2126), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2146), typeof(TMessage).Name);

            // Subscribing the same observer twice returns the same Subscription object rather than
            // registering it again, so it still gets each message once.
            return Observers.GetOrAdd(observer, e => new Lazy<Subscription>(() => new Subscription(e, Unsubscribe))).Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Unsubscribe(IObserver<TMessage> observer)
        {
            observer.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1568));

            Logger.Trace(CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2126), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2168), typeof(TMessage).Name);

            Observers.TryRemove(observer, out _);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ForceUnsubscribeAll()
        {
            // Snapshotting and clearing first means the Unsubscribe triggered by each Dispose
            // below finds no entry, and observers added during the OnCompleted calls are not
            // completed by this pass.
            var observers = Observers.ToArray();
            
            Observers.Clear();

            foreach (var observer in observers)
            {
                observer.Key.OnCompleted();
                // Reading Value creates the Subscription if this Lazy was never read; its Dispose
                // then runs Unsubscribe for this observer.
                observer.Value.Value.Dispose();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnMessageReceived(TMessage message)
        {
            // Enumerating a ConcurrentDictionary does not throw when observers subscribe or
            // unsubscribe meanwhile, but those changes may or may not be seen. If NotifyObserver
            // throws, the loop stops and later observers miss this message.
            foreach (var subscription in Observers)
            {
                NotifyObserver(subscription.Key, message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] 
        protected virtual void NotifyObserver(IObserver<TMessage> observer, TMessage message)
        {
            observer.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1568));
            
            try
            {
                observer.OnNext(message);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, CultureInfo.InvariantCulture, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1540), OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2194));

                // Every observer, including the one that failed, receives OnError; the entries
                // stay registered, so later messages still reach them.
                ErrorOccurred(exception);

                // Rethrowing passes the observer's exception on to the caller of
                // OnMessageReceived.
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void ErrorOccurred(Exception exception)
        {
            foreach (var subscription in Observers)
            {
                subscription.Key.OnError(exception);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void NotifyCompleted()
        {
            foreach (var subscription in Observers)
            {
                // Completion does not remove any observer from the map, unlike
                // ForceUnsubscribeAll.
                subscription.Key.OnCompleted();
            }
        }
    }
}
