using System;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Guards against invalid arguments.
    /// </summary>
    public static class Protect
    {
        /// <summary>
        /// Returns the argument, or throws <see cref="ArgumentNullException"/> naming the parameter
        /// when it is null.
        /// </summary>
        public static T AgainstNullArgument<T>(T argument, string parameterName) where T : class
        {
            if (argument == null)
            {
                throw new ArgumentNullException(parameterName);
            }
            return argument;
        }
    }
}
