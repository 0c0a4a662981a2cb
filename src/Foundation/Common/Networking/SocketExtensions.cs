/*
 * Wraps SocketTaskExtensions for callers that hold a byte array, an offset and a count. Send and
 * receive build an ArraySegment over that range with SocketFlags.None, and connect passes the end
 * point straight through.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// Task-based socket calls over offset and count.
    /// </summary>
    public static class SocketExtensions
    {
        public static Task ConnectAsync(Socket socket, EndPoint remoteEndPoint)
        {
            return SocketTaskExtensions.ConnectAsync(socket, remoteEndPoint);
        }

        public static Task<int> ReceiveAsync(Socket socket, byte[] buffer, int offset, int count)
        {
            // The ArraySegment constructor rejects an offset and count that fall outside the
            // buffer, so the error comes before any receive starts.
            return SocketTaskExtensions.ReceiveAsync(socket, new ArraySegment<byte>(buffer, offset, count), SocketFlags.None);
        }

        public static Task<int> SendAsync(this Socket socket, byte[] buffer, int offset, int count)
        {
            return SocketTaskExtensions.SendAsync(socket, new ArraySegment<byte>(buffer, offset, count), SocketFlags.None);
        }
    }
}
