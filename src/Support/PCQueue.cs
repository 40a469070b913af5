/*
 * A producer-consumer queue with a worker thread of its own. Items wait in the order they came, at
 * most depth of them, and onDequeued runs for each one on the worker, one at a time. Dispose drops
 * what still waits and ends the worker.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class PCQueue<T> : IDisposable
  {
    public Action<T> onDequeued;

    readonly Queue<T> items = new Queue<T>();
    readonly int depth;
    bool disposed;

    public PCQueue(string name, ThreadPriority priority, int depth)
    {
      this.depth = depth;
      new Thread(work) { Name = name, Priority = priority, IsBackground = true }.Start();
    }

    /// <summary>
    /// False when depth items already wait, or after Dispose.
    /// </summary>
    public bool TryEnqueue(T item)
    {
      lock (items)
      {
        if (disposed || items.Count >= depth)
          return false;
        items.Enqueue(item);
        Monitor.Pulse(items);
        return true;
      }
    }

    public void Clear()
    {
      lock (items)
        items.Clear();
    }

    public void Dispose()
    {
      lock (items)
      {
        disposed = true;
        items.Clear();
        Monitor.PulseAll(items);
      }
    }

    void work()
    {
      while (true)
      {
        T item;
        lock (items)
        {
          while (!disposed && items.Count == 0)
            Monitor.Wait(items);
          if (disposed)
            return;
          item = items.Dequeue();
        }
        onDequeued?.Invoke(item);
      }
    }
  }
}
