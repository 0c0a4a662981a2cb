using System.Runtime.CompilerServices;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Notification channel API definitions
    /// </summary>
    /// <typeparam name="TMessage"></typeparam>
    public interface INotificationChannelService<TMessage> where TMessage : MessageBase
    {
        /// <summary>
        /// Raised once per received message, carrying it typed as TMessage, which must derive from
        /// MessageBase.
        /// </summary>
        event ValueEventHandler<TMessage> NotificationReceived;
    }
}
