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

    /// <summary>
    /// A property change that carries the value before and after.
    /// </summary>
    public class ValueChangedEventArgs<T> : System.ComponentModel.PropertyChangedEventArgs
    {
        public ValueChangedEventArgs(string propertyName, T previousValue, T currentValue)
            : base(propertyName)
        {
            PreviousValue = previousValue;
            CurrentValue = currentValue;
        }

        public T PreviousValue { get; private set; }
        public T CurrentValue { get; private set; }
    }
}
