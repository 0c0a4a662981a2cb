/*
 * Tests the TCP notification channel against a loopback listener that each test owns. TcpTestBase
 * binds a free port, accepts the channel's connection, frames bodies as a 4-byte big-endian length
 * followed by the bytes, and bounds every accept and read by 15 s. The tests cover delivery,
 * keep-alives, stopping, disposal and reconnecting.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Foundation.Common.NotificationChannel.Tests
{
    /// <summary>A server of the test's own on 127.0.0.1; the channel waits 5 s before each connect.</summary>
    public abstract class TcpTestBase : IDisposable
    {
        /// <summary>
        /// 15 s covers the channel's 5 s wait before it connects, with room to spare.
        /// </summary>
        protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Port 0 lets the system pick a free port; EndPoint reads the chosen port back after
        /// Start.
        /// </summary>
        protected readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);

        protected TcpTestBase() => Listener.Start();

        protected IPEndPoint EndPoint => (IPEndPoint)Listener.LocalEndpoint;

        /// <summary>
        /// When the token cancels, the accept throws OperationCanceledException, so a channel that
        /// never connects fails the test instead of hanging it.
        /// </summary>
        protected async Task<TcpClient> Accept() => await Listener.AcceptTcpClientAsync(new CancellationTokenSource(Wait).Token);

        /// <summary>
        /// The length is passed apart from the body so that a header can disagree with it. For the
        /// 5 bytes of hello the frame is 00 00 00 05 followed by those bytes.
        /// </summary>
        protected static byte[] Frame(int length, byte[] body)
        {
            var frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, length);
            body.CopyTo(frame, 4);
            return frame;
        }

        protected static byte[] Frame(byte[] body) => Frame(body.Length, body);

        protected static async Task<int> Read(TcpClient client, byte[] buffer) =>
            await client.GetStream().ReadAsync(buffer, new CancellationTokenSource(Wait).Token);

        /// <summary>
        /// True once the link is closed: end of stream, or a reset where the runtime aborts a
        /// pending receive as it closes the socket (as .NET does on Linux).
        /// </summary>
        protected static async Task<bool> Closed(TcpClient client)
        {
            try
            {
                // Reading zero bytes means the peer closed; if any data is read, the result is
                // false.
                return await Read(client, new byte[16]) == 0;
            }
            catch (IOException)
            {
                return true;
            }
        }

        public void Dispose() => Listener.Dispose();
    }

    public class NotificationTcpChannelTests : TcpTestBase
    {
        [Fact]
        public async Task Receiving_hands_each_length_prefixed_body_to_the_observer()
        {
            using var channel = NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromMinutes(1));
            var observer = new Recorder<byte[]>();
            channel.Subscribe(observer);
            channel.StartReceiving();
            using var client = await Accept();

            var small = Encoding.UTF8.GetBytes("hello");
            // A fixed seed gives the same 200,000 bytes on every run.
            var large = new byte[200_000];
            new Random(7).NextBytes(large);
            await client.GetStream().WriteAsync(Frame(small).Concat(Frame(large)).ToArray());
            // A header that arrives in two pieces.
            var split = Frame(Encoding.UTF8.GetBytes("split"));
            await client.GetStream().WriteAsync(split.AsMemory(0, 2));
            // The pause makes it likely that the channel reads the first two header bytes on their
            // own before the rest arrives.
            await Task.Delay(200);
            await client.GetStream().WriteAsync(split.AsMemory(2));

            var received = new[] { observer.Next(), observer.Next(), observer.Next() };
            Assert.Contains(received, body => body.SequenceEqual(small));
            Assert.Contains(received, body => body.SequenceEqual(large));
            Assert.Contains(received, body => body.SequenceEqual(split.Skip(4)));
        }

        [Fact]
        public async Task Keep_alive_is_sent_once_a_period()
        {
            // A 1 s period puts the first keep-alive well inside the read's 15 s wait.
            using var channel = NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromSeconds(1));
            channel.StartReceiving();
            using var client = await Accept();

            // Nine bytes is the length of KEEPALIVE, so one read takes at most one keep-alive.
            var buffer = new byte[9];
            var count = await Read(client, buffer);
            Assert.Equal("KEEPALIVE", Encoding.UTF8.GetString(buffer, 0, count));
        }

        [Fact]
        public async Task Stop_closes_the_link_and_dispose_completes_observers_and_releases_the_channel()
        {
            var channel = NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromMinutes(1));
            Assert.Same(channel, NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromMinutes(1)));
            var observer = new Recorder<byte[]>();
            channel.Subscribe(observer);
            channel.StartReceiving();
            using var client = await Accept();
            await client.GetStream().WriteAsync(Frame(Encoding.UTF8.GetBytes("before")));
            Assert.Equal("before", Encoding.UTF8.GetString(observer.Next()));

            channel.StopReceiving();
            // The one-minute period keeps keep-alives from arriving, because one would make this
            // read return data and fail.
            Assert.True(await Closed(client));
            // 6.5 s is past the 5 s connect delay, so a channel that reconnected after stopping
            // would already be pending on the listener.
            await Task.Delay(TimeSpan.FromSeconds(6.5));
            Assert.False(Listener.Pending());
            Assert.Empty(observer.Messages);

            channel.Dispose();
            // Dispose must call OnCompleted on the observer that is still subscribed.
            Assert.True(observer.Completed);
            // After Dispose the factory no longer holds this end point, so GetOrCreate builds a
            // new channel.
            using var next = NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromMinutes(1));
            Assert.NotSame(channel, next);
        }
    }

    public class NotificationTcpChannelReconnectTests : TcpTestBase
    {
        [Fact]
        public async Task Channel_connects_again_when_the_server_closes_the_link()
        {
            using var channel = NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromMinutes(1));
            var observer = new Recorder<byte[]>();
            channel.Subscribe(observer);
            channel.StartReceiving();
            (await Accept()).Close();

            using var client = await Accept();
            await client.GetStream().WriteAsync(Frame(Encoding.UTF8.GetBytes("again")));

            Assert.Equal("again", Encoding.UTF8.GetString(observer.Next()));
        }

        [Fact]
        public async Task Channel_connects_once_the_server_is_up_when_it_was_down_at_start()
        {
            // The end point is kept before Stop so that a new listener can bind the same one
            // later.
            var endPoint = EndPoint;
            Listener.Stop();
            using var channel = NotificationChannelFactory.GetOrCreate(endPoint, TimeSpan.FromMinutes(1));
            channel.StartReceiving();

            // Down for longer than the first cycle's five attempts (5 s to 25 s after the start).
            await Task.Delay(TimeSpan.FromSeconds(28));
            using var restarted = new TcpListener(endPoint);
            restarted.Start();
            // Accepting within 15 s shows that the channel kept trying after its first cycle of
            // attempts failed.
            using var client = await restarted.AcceptTcpClientAsync(new CancellationTokenSource(Wait).Token);
        }

        [Fact]
        public async Task Zero_or_negative_length_header_ends_the_link_and_the_channel_connects_again()
        {
            using var channel = NotificationChannelFactory.GetOrCreate(EndPoint, TimeSpan.FromMinutes(1));
            channel.StartReceiving();

            foreach (var length in new[] { 0, -1 })
            {
                using var client = await Accept();
                await client.GetStream().WriteAsync(Frame(length, new byte[0]));
                // A zero-byte read shows that the channel closed its side after the bad header.
                Assert.Equal(0, await Read(client, new byte[16]));
            }
            // Accepting once more shows that the channel also reconnects after the -1 header.
            using var last = await Accept();
        }
    }
}
