using System.Collections.Generic;

namespace Calvoro.PT.Core
{
    /// <summary>
    /// Keeps the last <c>capacity</c> items added; GetItems gives them oldest first.
    /// </summary>
    public class SimpleRingBuffer<T>
    {
        private readonly T[] items_;
        private int start_;
        private int count_;

        public SimpleRingBuffer(int capacity)
        {
            items_ = new T[capacity];
        }

        public int Count => count_;

        public void Add(T item)
        {
            // The slot after the newest item. When the buffer is full this is the oldest slot,
            // which is overwritten, and then start_ moves on. Example, capacity 3 with 1..4 added:
            // array [4,2,3], start_ 1, GetItems gives 2,3,4. A capacity of 0 makes this throw
            // DivideByZeroException.
            items_[(start_ + count_) % items_.Length] = item;
            if (count_ < items_.Length)
            {
                ++count_;
            }
            else
            {
                start_ = (start_ + 1) % items_.Length;
            }
        }

        public void Reset()
        {
            start_ = 0;
            count_ = 0;
        }

        public List<T> GetItems()
        {
            var result = new List<T>(count_);
            for (var i = 0; i < count_; i++)
            {
                result.Add(items_[(start_ + i) % items_.Length]);
            }
            return result;
        }
    }
}
