/*
 * Extension form of Protect.AgainstNullArgument: returns a non-null argument unchanged, otherwise
 * throws ArgumentNullException naming the parameter.
 */
using Foundation.Common.Diagnostics;

namespace Foundation.Common
{
    internal static class ArgumentExtensions
    {
        internal static T VerifyArgumentIsNotNull<T>(this T argument, string parameterName) where T : class
        {
            return Protect.AgainstNullArgument(argument, parameterName);
        }
    }
}
