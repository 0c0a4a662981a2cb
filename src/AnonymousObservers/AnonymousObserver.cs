/*
 * Adapts three delegates into an observer that subscribes itself to the given source as soon as it
 * is constructed, so each OnNext, OnError and OnCompleted from the source goes straight to the
 * matching delegate, and Dispose ends that subscription.
 */
using System;
using System.Runtime.CompilerServices;
using Foundation.Common.NotificationChannel.Extensions;

namespace AnonymousObservers
{
    class AnonymousObserver<T> : IObserver<T>, IDisposable
    {
        private readonly Action<T> onNextAction;
        private readonly Action<Exception> onErrorAction;
        private readonly Action onCompletedAction;
        private readonly IDisposable sourceSubscription;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AnonymousObserver(IObservable<T> source,
            Action<T> onNext,
            Action<Exception> onError,
            Action onCompleted)
        {
            // The source is checked before any field is set, so a null source fails before
            // anything is subscribed.
            source.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2226));

            onNextAction = onNext.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2250));
            onErrorAction = onError.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2266));
            onCompletedAction = onCompleted.ThrowIfNull(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2284));
            // Subscribing comes last so that all three delegates are already stored if the source
            // calls back during Subscribe itself.
            sourceSubscription = source.Subscribe(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnNext(T value)
        {
            onNextAction(value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnError(Exception e)
        {
            onErrorAction(e);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCompleted()
        {
            onCompletedAction();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // The null-conditional covers a source whose Subscribe returned null; a second Dispose
            // is simply passed to the same subscription again.
            sourceSubscription?.Dispose();
        }
    }
}
