using System;
using NLog;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Reports exceptions that were caught and not handled otherwise.
    /// </summary>
    public static class ExceptionPolicy
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static void ReportException(Exception exception)
        {
            Logger.Error(exception, "Unhandled exception reported.");
        }
    }
}
