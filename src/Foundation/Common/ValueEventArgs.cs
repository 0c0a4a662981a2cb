using System;

namespace Foundation.Common
{
    public delegate void ValueEventHandler<T>(object sender, ValueEventArgs<T> e);

    /// <summary>
    /// Event data that carries one value.
    /// </summary>
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
