/*
 * Checks the typed channel and the module over FakeTcpChannel, with no network involved. The tests
 * cover JSON bodies becoming Note messages and other bodies being dropped. They also check that
 * subscriptions are deduplicated and can be disposed, and that an observer's exception reaches the
 * other observers and the caller. The last test checks what the module registers.
 */
using Xunit;

namespace Foundation.Common.NotificationChannel.Tests
{
    public class TypedChannelTests
    {
        [Fact]
        public void Typed_channel_delivers_each_json_body_as_a_message()
        {
            var tcp = new FakeTcpChannel();
            var observer = new Recorder<Note>();
            NotificationChannelFactory<Note>.GetOrCreate(tcp).Subscribe(observer);

            // The lower-case members it and text must still fill It and Text.
            tcp.Push("{\"it\":\"note\",\"text\":\"hello\"}");

            var note = observer.Next();
            Assert.Equal("note", note.It);
            Assert.Equal("hello", note.Text);
        }

        [Fact]
        public void Bodies_that_are_not_json_objects_with_an_it_member_are_dropped()
        {
            var tcp = new FakeTcpChannel();
            var observer = new Recorder<Note>();
            NotificationChannelFactory<Note>.GetOrCreate(tcp).Subscribe(observer);

            // Invalid UTF-8, a JSON array and an object without an it member must each yield
            // nothing.
            tcp.Push(new byte[] { 0xFF, 0xFE, 0x7B });
            tcp.Push("[1,2]");
            tcp.Push("{\"text\":\"no it\"}");
            tcp.Push("{\"it\":\"note\",\"text\":\"good\"}");

            Assert.Equal("good", observer.Next().Text);
            // Next has already taken good, so an empty queue shows that none of the three bad
            // bodies was delivered.
            Assert.Empty(observer.Messages);
        }

        [Fact]
        public void Observers_subscribe_once_stop_when_disposed_and_all_get_a_thrown_error()
        {
            var tcp = new FakeTcpChannel();
            var channel = NotificationChannelFactory<Note>.GetOrCreate(tcp);
            var first = new Recorder<Note>();
            var second = new Recorder<Note>();
            var subscription = channel.Subscribe(first);
            // Subscribing the same observer again returns the same subscription instead of adding
            // the observer twice.
            Assert.Same(subscription, channel.Subscribe(first));
            channel.Subscribe(second);

            tcp.Push("{\"it\":\"note\",\"text\":\"a\"}");
            Assert.Single(first.Messages);

            subscription.Dispose();
            tcp.Push("{\"it\":\"note\",\"text\":\"b\"}");
            Assert.Single(first.Messages);
            // After disposal, first stays at one message, while second, still subscribed, holds
            // both a and b.
            Assert.Equal(2, second.Messages.Count);

            var failing = new Recorder<Note> { Throw = true };
            channel.Subscribe(failing);
            // The exception thrown by failing comes back out of Push.
            Assert.Throws<InvalidOperationException>(() => tcp.Push("{\"it\":\"note\",\"text\":\"c\"}"));
            // failing and second each get one OnError call; first, already unsubscribed, gets
            // none.
            Assert.Equal(1, failing.Errors);
            Assert.Equal(1, second.Errors);
            Assert.Equal(0, first.Errors);
        }

        [Fact]
        public void Module_registers_the_session_token_and_a_service_that_raises_each_message()
        {
            var registrar = new RecordingRegistrar();
            new NotificationChannelModule().Register(registrar);

            var token = Assert.IsType<Func<string>>(registrar.Values[Constants.SessionTokenKey]);
            Assert.Equal(Constants.SessionTokenDefaultValue, token());
            // The service is registered as the open generic type. The test closes it over Note and
            // builds it with the fake channel as the constructor argument, the same way
            // ServiceRegistrar.Resolve does.
            var implementation = registrar.Singletons[typeof(INotificationChannelService<>)];
            var tcp = new FakeTcpChannel();
            var service = (INotificationChannelService<Note>)Activator.CreateInstance(
                implementation.MakeGenericType(typeof(Note)), tcp);
            var texts = new List<string>();
            service.NotificationReceived += (sender, e) => texts.Add(e.Value.Text);

            tcp.Push("{\"it\":\"note\",\"text\":\"one\"}");
            tcp.Push("{\"it\":\"note\",\"text\":\"two\"}");

            // One event is raised for each pushed message, in push order.
            Assert.Equal(new[] { "one", "two" }, texts);
            // Register must reject a null registrar with an ArgumentNullException that names
            // registrar.
            var error = Assert.Throws<ArgumentNullException>(() => new NotificationChannelModule().Register(null));
            Assert.Equal("registrar", error.ParamName);
        }
    }
}
