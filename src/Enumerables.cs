using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace MdcuCompanion
{
    /// <summary>
    /// An <see cref="IEnumerator{T}"/> that is always empty.
    /// </summary>
    /// <typeparam name="T">The item type of the enumerator.</typeparam>
    public sealed class EmptyEnumerator<T> : IEnumerator<T>
    {
        private static EmptyEnumerator<T> s_singleton;

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static EmptyEnumerator<T> Singleton
        {
            // Several threads may build an instance at once; CompareExchange keeps only the first,
            // so every caller gets the same object.
            get
            {
                if (s_singleton == null)
                    Interlocked.CompareExchange(ref s_singleton, new EmptyEnumerator<T>(), null);
                return s_singleton;
            }
        }

        private EmptyEnumerator()
        {
        }

        public T Current
        {
            get { throw new InvalidOperationException("The enumerator is empty"); }
        }

        public void Dispose()
        {
        }

        object IEnumerator.Current
        {
            get { throw new InvalidOperationException("The enumerator is empty"); }
        }

        /// <summary>
        /// Never advances, so Current is never valid and throws if read.
        /// </summary>
        public bool MoveNext()
        {
            return false;
        }

        /// <summary>
        /// There is no state to reset.
        /// </summary>
        public void Reset()
        {
        }
    }

    /// <summary>
    /// An <see cref="IEnumerable{T}"/> that is always empty.
    /// </summary>
    /// <typeparam name="T">The item type of the enumerable.</typeparam>
    public class EmptyEnumerable<T> : IEnumerable<T>
    {
        private static EmptyEnumerable<T> s_singleton;

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        public static EmptyEnumerable<T> Singleton
        {
            get
            {
                // Same lazy creation as the enumerator: any extra instance built by a racing
                // thread is dropped.
                if (s_singleton == null)
                    Interlocked.CompareExchange(ref s_singleton, new EmptyEnumerable<T>(), null);
                return s_singleton;
            }
        }

        private EmptyEnumerable()
        {
        }

        /// <summary>
        /// Returns the shared enumerator; it has no state, so one instance can serve every
        /// enumeration.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return EmptyEnumerator<T>.Singleton;
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return EmptyEnumerator<T>.Singleton;
        }
    }
}
