/*
 * Wraps a value, a Dictionary, a HashSet, a List and a Queue so that each operation runs under a
 * lock: ReaderWriterLockSlim for the first four and a monitor on the inner queue for the last. The
 * Count properties, and the empty checks in Clear and ToArray, read a separately kept counter
 * without locking. AtomicList also tracks its live AtomicIterator objects through weak references
 * and shifts their positions on removal, so iteration with Next can carry on across removals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALSANO.Reactor
{
    /// <summary>
    /// Only reading and replacing the stored value are locked; changes made through a
    /// reference-type value are not.
    /// </summary>
    internal class Atomic<T>
    {
        private T m_value;
        private System.Threading.ReaderWriterLockSlim m_lock = new System.Threading.ReaderWriterLockSlim();
        public Atomic()
        {
            m_value = default(T);
        }
        public Atomic(T value)
        {
            m_value = value;
        }

        public T Value
        {
            get
            {
                m_lock.EnterReadLock();
                try
                {
                    return m_value;
                }
                finally
                {
                    m_lock.ExitReadLock();
                }
            }
            set
            {
                m_lock.EnterWriteLock();
                try
                {
                    m_value = value;
                }
                finally
                {
                    m_lock.ExitWriteLock();
                }
            }
        }
    }

    /// <summary>
    /// Each member holds the lock only for its own call, so the dictionary can change between two
    /// separate calls. TryAdd, Remove(k, v) and TryRemove each check and change inside one lock.
    /// </summary>
    internal class AtomicDictionary<Key, Value>
    {
        private Dictionary<Key, Value> m_dict = new Dictionary<Key, Value>();
        private System.Threading.ReaderWriterLockSlim m_lock = new System.Threading.ReaderWriterLockSlim();

        public Value this[Key k]
        {
            get
            {
                m_lock.EnterReadLock();
                try
                {
                    // A missing key throws KeyNotFoundException here, as Dictionary does; Get
                    // returns defaultValue instead.
                    return m_dict[k];
                }
                finally
                {
                    m_lock.ExitReadLock();
                }
            }
            set
            {
                m_lock.EnterWriteLock();
                try
                {
                    m_dict[k] = value;
                }
                finally
                {
                    m_lock.ExitWriteLock();
                }
            }
        }

        public Value Get(Key k, Value defaultValue = default(Value))
        {
            m_lock.EnterReadLock();
            try
            {
                if (m_dict.ContainsKey(k)) return m_dict[k];
                else return defaultValue;
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }

        public bool TryGetValue(Key k, out Value outValue)
        {
            m_lock.EnterReadLock();
            try
            {
                if (m_dict.ContainsKey(k))
                {
                    outValue = m_dict[k];
                    return true;
                }
            }
            finally
            {
                m_lock.ExitReadLock();
            }
            // Reached only when the key was absent, because the found case returns inside the try.
            outValue = default(Value);
            return false;
        }

        /// <summary>
        /// Returns false and keeps the existing value when the key is present, unlike the indexer
        /// setter, which overwrites.
        /// </summary>
        public bool TryAdd(Key k, Value value)
        {
            m_lock.EnterWriteLock();
            try
            {
                if (!m_dict.ContainsKey(k))
                {
                    m_dict[k] = value;
                    return true;
                }
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
            return false;
        }

        public void Clear()
        {
            m_lock.EnterWriteLock();
            try
            {
                m_dict.Clear();
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public bool Remove(Key k)
        {
            m_lock.EnterWriteLock();
            try
            {
                return m_dict.Remove(k);
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Removes only while the stored value equals v under the default comparer; a missing key
        /// or a different value returns false.
        /// </summary>
        public bool Remove(Key k, Value v)
        {
            m_lock.EnterWriteLock();
            try
            {
                if (!m_dict.ContainsKey(k) || !EqualityComparer<Value>.Default.Equals(m_dict[k], v))
                    return false;

                return m_dict.Remove(k);
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public bool TryRemove(Key k, out Value outValue)
        {
            m_lock.EnterWriteLock();
            try
            {
                if (m_dict.ContainsKey(k))
                {
                    outValue = m_dict[k];
                    return m_dict.Remove(k);
                }
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
            outValue = default(Value);
            return false;
        }

        public bool ContainsKey(Key k)
        {
            m_lock.EnterReadLock();
            try
            {
                return m_dict.ContainsKey(k);
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }

        public delegate bool ForEachCallback(KeyValuePair<Key, Value> pair);
        /// <summary>
        /// The callback runs while the read lock is held, and its return value is ignored. The lock
        /// uses the default no-recursion policy, so a callback that calls back into this dictionary
        /// makes the lock throw LockRecursionException.
        /// </summary>
        public void ForEach(ForEachCallback callback)
        {
            m_lock.EnterReadLock();
            try
            {
                foreach(var pair in m_dict)
                    callback(pair);
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }

        public void ForEachThenClear(ForEachCallback callback)
        {
            m_lock.EnterWriteLock();
            try
            {
                // Iterates a ToArray snapshot so entries can be removed mid-loop. Only entries
                // whose callback returns true are removed; the rest stay.
                foreach (var pair in m_dict.ToArray())
                {
                    if (callback(pair))
                        m_dict.Remove(pair.Key);
                }
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }
    }

    internal class AtomicHashSet<T>
    {
        private HashSet<T> m_hashSet = new HashSet<T>();
        /// <summary>
        /// m_count changes only when the HashSet reports that Add or Remove changed it, so it
        /// tracks the set's size.
        /// </summary>
        private int m_count = 0;
        private System.Threading.ReaderWriterLockSlim m_lock = new System.Threading.ReaderWriterLockSlim();

        public int Count { get { return m_count; } }

        public bool Add(T value)
        {
            m_lock.EnterWriteLock();
            try
            {
                if (m_hashSet.Add(value))
                {
                    ++m_count;
                    return true;
                }
                return false;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public bool Remove(T value)
        {
            m_lock.EnterWriteLock();
            try
            {
                if (m_hashSet.Remove(value))
                {
                    --m_count;
                    return true;
                }
                return false;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public bool Contains(T value)
        {
            m_lock.EnterReadLock();
            try
            {
                return m_hashSet.Contains(value);
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }

        public void Clear()
        {
            // An empty set returns here without taking the lock.
            if (m_count == 0) return;
            m_lock.EnterWriteLock();
            try
            {
                m_hashSet.Clear();
                m_count = 0;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }
    }

    internal class AtomicList<T>
    {
        private List<T> m_list = new List<T>();
        private int m_count = 0;
        /// <summary>
        /// Weak references let an abandoned iterator be collected. Entries whose target is gone are
        /// pruned whenever a removal walks this list.
        /// </summary>
        private List<WeakReference> m_iterators = new List<WeakReference>();
        private System.Threading.ReaderWriterLockSlim m_lock = new System.Threading.ReaderWriterLockSlim();

        public int Count { get { return m_count; } }

        public T this[int index]
        {
            get
            {
                m_lock.EnterReadLock();
                try
                {
                    return m_list[index];
                }
                finally
                {
                    m_lock.ExitReadLock();
                }
            }
            set
            {
                m_lock.EnterWriteLock();
                try
                {
                    m_list[index] = value;
                }
                finally
                {
                    m_lock.ExitWriteLock();
                }
            }
        }

        public T Get(int index, T defaultValue = default(T))
        {
            m_lock.EnterReadLock();
            try
            {
                // Out-of-range indexes return defaultValue instead of throwing as the indexer
                // does.
                if (index >= 0 && index < m_list.Count)
                    return m_list[index];

                return defaultValue;
            }
            finally
            {
                m_lock.ExitReadLock();
            }
        }

        public bool Set(int index, T value)
        {
            m_lock.EnterWriteLock();
            try
            {
                // An out-of-range index returns false and neither adds nor throws.
                if (index >= 0 && index < m_list.Count)
                {
                    m_list[index] = value;
                    return true;
                }
                return false;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public void Add(T value)
        {
            m_lock.EnterWriteLock();
            try
            {
                m_list.Add(value);
                ++m_count;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public bool Remove(T value)
        {
            m_lock.EnterWriteLock();
            try
            {
                // Removes only the first element equal to value under the list's default equality.
                int index = m_list.IndexOf(value);
                if (index < 0) return false;

                RemoveIndex(index);
                return true;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public void RemoveAt(int index)
        {
            m_lock.EnterWriteLock();
            try
            {
                // An out-of-range index does nothing, because RemoveIndex checks bounds.
                RemoveIndex(index);
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public void RemoveRange(int index, int count)
        {
            if (count <= 0) return;
            // Index and count are clamped to the list: RemoveRange(8, 5) on 10 items removes items
            // 8 and 9.
            index = Math.Max(index, 0);
            m_lock.EnterWriteLock();
            try
            {
                index = Math.Min(index, m_count);
                count = Math.Min(count, m_count - index);
                m_list.RemoveRange(index, count);
                m_count -= count;
                // Lock order is m_lock first, then m_iterators, in every method that takes both;
                // Next releases m_lock before taking m_iterators.
                lock (m_iterators)
                {
                    for (int i = 0; i < m_iterators.Count; ++i)
                    {
                        var iter = m_iterators[i].Target as AtomicIterator<T>;
                        if (iter == null)
                        {
                            m_iterators.RemoveAt(i);
                            --i;
                            continue;
                        }

                        // An iterator past the range moves back by count. One inside the range
                        // moves to index - 1, so its next Next yields the first item after the
                        // range. Example: with 10 items and an iterator at 5, RemoveRange(3, 4)
                        // removes items 3 to 6 and sets the iterator to 2; Next then reads index
                        // 3, which was item 7.
                        if (index + count <= iter.Index) iter.Index -= count;
                        else if (index <= iter.Index) iter.Index = index - 1;
                    }
                }
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public void Clear()
        {
            if (m_count == 0) return;
            m_lock.EnterWriteLock();
            try
            {
                m_list.Clear();
                m_count = 0;
                lock (m_iterators)
                {
                    for (int i = 0; i < m_iterators.Count; ++i)
                    {
                        var iter = m_iterators[i].Target as AtomicIterator<T>;
                        if (iter == null)
                        {
                            m_iterators.RemoveAt(i);
                            --i;
                            continue;
                        }

                        // Resetting to -1 makes the next Next start at the first item added
                        // afterwards.
                        iter.Index = -1;
                    }
                }
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        public AtomicIterator<T> Iterate()
        {
            // New iterators start at -1 and are registered at once, so removals made before the
            // first Next still adjust them.
            var iter = new AtomicIterator<T>();
            var wkRef = new WeakReference(iter);
            lock (m_iterators)
            {
                m_iterators.Add(wkRef);
            }
            return iter;
        }

        public bool Next(AtomicIterator<T> iter)
        {
            bool res = false;
            m_lock.EnterReadLock();
            try
            {
                // Index advances under the read lock, which excludes the write lock that removals
                // hold, so a removal never shifts an index midway through a step.
                iter.Index++;
                if (iter.Index < m_list.Count)
                {
                    iter.Value = m_list[iter.Index];
                    res = true;
                }
            }
            finally
            {
                m_lock.ExitReadLock();
            }

            if (res) return true;

            // At the end the iterator's Value is reset and the iterator is unregistered, so later
            // removals no longer adjust it.
            iter.Value = default(T);
            lock (m_iterators)
            {
                for (int i = 0; i < m_iterators.Count; ++i)
                {
                    if (iter == m_iterators[i].Target)
                    {
                        m_iterators.RemoveAt(i);
                        break;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Callers hold the write lock. An iterator at or after the removed index moves back by
        /// one, so its next Next yields the item that followed: an iterator at 3 becomes 2 when
        /// item 1 is removed, and Next then reads what was item 4.
        /// </summary>
        void RemoveIndex(int index)
        {
            if (index >= 0 && index < m_list.Count)
            {
                m_list.RemoveAt(index);
                --m_count;

                lock (m_iterators)
                {
                    for (int i = 0; i < m_iterators.Count; ++i)
                    {
                        var iter = m_iterators[i].Target as AtomicIterator<T>;
                        if (iter == null)
                        {
                            m_iterators.RemoveAt(i);
                            --i;
                            continue;
                        }

                        if (index <= iter.Index) iter.Index--;
                    }
                }
            }
        }
    }

    internal class AtomicIterator<T>
    {
        public T Value = default(T);
        /// <summary>
        /// -1 means no item has been read yet.
        /// </summary>
        public int Index = -1;
    }

    internal class AtomicQueue<T>
    {
        /// <summary>
        /// Every operation locks this inner Queue itself.
        /// </summary>
        private Queue<T> m_queue = new Queue<T>();
        private int m_count = 0;

        public int Count { get { return m_count; } }

        public void Enqueue(T value)
        {
            lock (m_queue)
            {
                m_queue.Enqueue(value);
                ++m_count;
            }
        }

        public T Dequeue()
        {
            lock (m_queue)
            {
                if (m_count > 0)
                {
                    var value = m_queue.Dequeue();
                    --m_count;
                    return value;
                }
                // An empty queue returns default(T), which can't be told apart from a queued
                // default value; TryDequeue reports emptiness separately.
                return default(T);
            }
        }

        public bool TryDequeue(out T outValue)
        {
            lock (m_queue)
            {
                if (m_count > 0)
                {
                    outValue = m_queue.Dequeue();
                    --m_count;
                    return true;
                }

                outValue = default(T);
                return false;
            }
        }

        public T Peek()
        {
            lock (m_queue)
            {
                // An empty queue returns default(T) here too, rather than throwing as Queue.Peek
                // does.
                if (m_count == 0)
                    return default(T);

                return m_queue.Peek();
            }
        }

        public void Clear()
        {
            if (m_count == 0) return;
            lock (m_queue)
            {
                m_queue.Clear();
                m_count = 0;
            }
        }

        public T[] ToArray()
        {
            // Returns a new empty array without locking when the counter reads zero; otherwise it
            // returns a copy of the queue contents.
            if (m_count == 0) return new T[0];
            lock (m_queue)
            {
                return m_queue.ToArray();
            }
        }
    }
}
