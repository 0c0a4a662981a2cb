/*
 * Returns a non-null argument unchanged; on null it throws ArgumentNullException carrying the
 * given parameter name.
 */
using Foundation.Common.Diagnostics;

namespace Foundation.Common.NotificationChannel.Extensions
{
    internal static class ObjectExtensions
    {
        internal static T ThrowIfNull<T>(this T argument, string parameterName) where T : class
        {
            return Protect.AgainstNullArgument(argument, parameterName);
        }
    }
}
