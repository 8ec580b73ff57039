/*
 * Wraps a value of T with a flag saying whether one was given, so an unset value can be told apart
 * from one set to its default. Instances are mutable reference objects: Reset clears one in place,
 * and every holder of that same instance sees the change.
 */
using System;

namespace LibtorrentDotNet
{
    public sealed class Optional<T>
    {
        private bool hasValue;
        private T value;

        public bool HasValue { get => hasValue; }

        /// <summary>
        /// Reading Value on an empty instance throws; TryGetValue or GetValueOrDefault avoid that
        /// when emptiness is expected.
        /// </summary>
        public T Value
        {
            get
            {
                if (!hasValue)
                {
                    throw new InvalidOperationException("No value present");
                }

                return value;
            }
        }

        public Optional()
        {
            hasValue = false;
        }

        /// <summary>
        /// Counts as present even when value is null, so Some(null) reports HasValue as true.
        /// </summary>
        public Optional(T value)
        {
            hasValue = true;
            this.value = value;
        }

        public static Optional<T> None()
        {
            return new Optional<T>();
        }
        public static Optional<T> Some(T value)
        {
            return new Optional<T>(value);
        }
        public bool TryGetValue(out T result)
        {
            if (hasValue)
            {
                result = value;
                return true;
            }

            result = default(T)!;
            return false;
        }

        public T GetValueOrDefault(T defaultValue)
        {
            return hasValue ? value : defaultValue;
        }

        public void Reset()
        {
            hasValue = false;
            value = default(T)!;
        }

        /// <summary>
        /// Goes through Value, so casting an empty instance throws InvalidOperationException.
        /// </summary>
        public static explicit operator T(Optional<T> optional)
        {
            return optional.Value;
        }

        public static explicit operator bool(Optional<T> optional)
        {
            return optional.hasValue;
        }
    }
}
