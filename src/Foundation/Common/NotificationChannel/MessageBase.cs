namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Base class of the messages that a typed notification channel delivers.
    /// </summary>
    public abstract class MessageBase
    {
    }
}
