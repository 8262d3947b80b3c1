using System;

namespace FenreRix
{
    /// <summary>
    /// Event data that carries one value of type T.
    /// </summary>
    public class TypedEventArgs<T> : EventArgs
    {
        public TypedEventArgs()
        {
        }

        public TypedEventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
