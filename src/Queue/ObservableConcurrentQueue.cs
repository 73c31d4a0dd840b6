using System;
using System.Collections.Concurrent;

namespace Lordario.Protocal.Queue
{
    /// <summary>
    /// A ConcurrentQueue that raises ItemAdded after each Enqueue.
    /// </summary>
    public class ObservableConcurrentQueue<T> : ConcurrentQueue<T>
    {
        public event EventHandler<T> ItemAdded;

        public new void Enqueue(T item)
        {
            base.Enqueue(item);
            ItemAdded?.Invoke(this, item);
        }
    }
}
