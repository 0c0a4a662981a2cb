// Stand-in for the notification server, which can't be had here. It listens on 127.0.0.1 at PORT
// and sends each line typed on its standard input to every connected client as a 4-byte big-endian
// length followed by the line's UTF-8 bytes. It prints when a client connects or leaves, and what
// clients send (the keep-alives).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

if (args.Length != 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/NotificationServer -- PORT");
    return 2;
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var clients = new List<TcpClient>();
Console.WriteLine($"Listening on {listener.LocalEndpoint}; each line typed here goes to every client.");
_ = AcceptClients();

string line;
while ((line = Console.ReadLine()) != null)
{
    var body = Encoding.UTF8.GetBytes(line);
    var frame = new byte[4 + body.Length];
    BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
    body.CopyTo(frame, 4);
    lock (clients)
    {
        foreach (var client in clients.ToArray())
        {
            try
            {
                client.GetStream().Write(frame);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                clients.Remove(client);
            }
        }
    }
}

listener.Stop();
lock (clients)
{
    clients.ForEach(client => client.Close());
}
return 0;

async Task AcceptClients()
{
    while (true)
    {
        TcpClient client;
        try
        {
            client = await listener.AcceptTcpClientAsync();
        }
        catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
        {
            return;
        }
        Console.WriteLine($"Client {client.Client.RemoteEndPoint} connected.");
        lock (clients)
        {
            clients.Add(client);
        }
        _ = ReadFrom(client);
    }
}

async Task ReadFrom(TcpClient client)
{
    var name = client.Client.RemoteEndPoint;
    var buffer = new byte[4096];
    try
    {
        int count;
        while ((count = await client.GetStream().ReadAsync(buffer)) > 0)
        {
            Console.WriteLine($"Client {name} sent: {Encoding.UTF8.GetString(buffer, 0, count)}");
        }
    }
    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
    {
    }
    lock (clients)
    {
        clients.Remove(client);
    }
    client.Close();
    Console.WriteLine($"Client {name} left.");
}
