// Example host: does the VPN SDK host's part for NotificationChannelModule, with the SDK's
// stand-in registrar, against a notification server such as stubs/NotificationServer.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Foundation.Common.NotificationChannel;
using Foundation.Vpn.Sdk;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- HOST PORT");
    return 2;
}
var address = IPAddress.TryParse(args[0], out var parsed)
    ? parsed
    : Dns.GetHostAddresses(args[0]).First(a => a.AddressFamily == AddressFamily.InterNetwork);

var registrar = new ServiceRegistrar();
new NotificationChannelModule().Register(registrar);

// The keep-alive period is longer than the channel's 5 s delay before each connect.
var channel = NotificationChannelFactory.GetOrCreate(new IPEndPoint(address, int.Parse(args[1])), TimeSpan.FromSeconds(10));
var service = registrar.Resolve<INotificationChannelService<Note>>(channel);
service.NotificationReceived += (sender, e) => Console.WriteLine($"{e.Value.It}: {e.Value.Text}");
channel.StartReceiving();
Console.WriteLine($"Receiving from {channel.EndPoint}; end standard input to stop.");

while (Console.ReadLine() != null)
{
}
channel.StopReceiving();
channel.Dispose();
return 0;

sealed class Note : MessageBase
{
    public string It { get; set; }

    public string Text { get; set; }
}
