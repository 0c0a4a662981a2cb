namespace Foundation.Common.NotificationChannel
{
    public static class Constants
    {
        /// <summary>
        /// Key of the session token value that the module registers.
        /// </summary>
        public const string SessionTokenKey = "SessionToken";

        public const string SessionTokenDefaultValue = "";
    }
}
