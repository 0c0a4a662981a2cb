using System;

namespace Foundation.Common.Data
{
    public static class ValueProvider
    {
        /// <summary>
        /// A provider that always yields the given value.
        /// </summary>
        public static Func<T> Create<T>(T value)
        {
            return () => value;
        }
    }
}
