using System;
using System.Net;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// TCP/IP notification transport handler
    /// </summary>
    public interface INotificationTcpChannel : IObservable<byte[]>, IDisposable
    {
        /// <summary>
        /// End point of the subsciption, holds the IP address and port number
        /// </summary>
        IPEndPoint EndPoint { get; }

        /// <summary>
        /// Starts receiving message in asynchronous way, the messages will be queued up in order when they are received
        /// successfully
        /// </summary>
        void StartReceiving();

        /// <summary>
        /// Stops the receiving
        /// </summary>
        void StopReceiving();
    }
}
