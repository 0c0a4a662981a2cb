/*
 * Test doubles for the notification channel tests. Recorder collects what an observable delivers
 * into a blocking queue, which Next drains with a 15 s wait. FakeTcpChannel has no socket and
 * passes pushed bodies straight to its observers. RecordingRegistrar keeps whatever a module
 * registers so that tests can inspect it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Foundation.Vpn.Sdk;
using Xunit;

namespace Foundation.Common.NotificationChannel.Tests
{
    public sealed class Note : MessageBase
    {
        public string It { get; set; }

        public string Text { get; set; }
    }

    /// <summary>Records what an observable hands it; throws from OnNext when told to.</summary>
    sealed class Recorder<T> : IObserver<T>
    {
        public readonly BlockingCollection<T> Messages = new BlockingCollection<T>();
        /// <summary>
        /// Incremented with Interlocked so the count stays right if errors arrive on several
        /// threads.
        /// </summary>
        public int Errors;
        public bool Completed;
        public bool Throw;

        public void OnNext(T value)
        {
            // Throwing here lets tests check how the channel reports a failing observer to the
            // other observers.
            if (Throw)
            {
                throw new InvalidOperationException("observer failed");
            }
            Messages.Add(value);
        }

        public void OnError(Exception error) => Interlocked.Increment(ref Errors);

        public void OnCompleted() => Completed = true;

        public T Next()
        {
            // Takes the oldest queued message; if none arrives within 15 s, the test fails with
            // "no message arrived".
            Assert.True(Messages.TryTake(out var message, TimeSpan.FromSeconds(15)), "no message arrived");
            return message;
        }
    }

    /// <summary>A TCP channel of the test's own, with no socket: Push hands a body to its observers.</summary>
    sealed class FakeTcpChannel : ObservableBase<byte[]>, INotificationTcpChannel
    {
        public IPEndPoint EndPoint { get; } = new IPEndPoint(IPAddress.Loopback, 1);

        public void Push(string body) => Push(Encoding.UTF8.GetBytes(body));

        public void Push(byte[] body) => OnMessageReceived(body);

        /// <summary>
        /// Starting and stopping do nothing, because bodies come only from Push.
        /// </summary>
        public void StartReceiving()
        {
        }

        public void StopReceiving()
        {
        }

        public void Dispose()
        {
        }
    }

    sealed class RecordingRegistrar : IServiceRegistrar
    {
        public readonly Dictionary<object, Delegate> Values = new Dictionary<object, Delegate>();
        public readonly Dictionary<Type, Type> Singletons = new Dictionary<Type, Type>();

        /// <summary>
        /// A later registration under the same key replaces the earlier one.
        /// </summary>
        public void RegisterValueProvider<TKey, TValue>(TKey key, Func<TValue> provider) => Values[key] = provider;

        public void RegisterSingleton(Type serviceType, Type implementationType) => Singletons[serviceType] = implementationType;
    }
}
