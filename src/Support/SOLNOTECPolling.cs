/*
 * Calls onTimedout at an interval given in seconds. Failed doubles the interval, up to
 * backoffMaximum, and Succeeded brings it back to the interval Start was given; either takes effect
 * from the next call on. Every helper belongs to a scope, the ambient one when it is made unless
 * its owner sets another, and release(scope) disposes all the helpers of that scope at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECPolling : IDisposable
  {
    /// <summary>
    /// The scope new helpers take; the extension being built sets itself here.
    /// </summary>
    public static object ambient;

    static readonly List<SOLNOTECPolling> live = new List<SOLNOTECPolling>();

    public object scope;
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action onTimedout;
    public int backoffMaximum;

    readonly object sync = new object();
    Timer timer;
    int start;
    int interval;
    bool disposed;

    public SOLNOTECPolling()
    {
      scope = ambient;
      lock (live)
        live.Add(this);
    }

    public static void release(object scope)
    {
      List<SOLNOTECPolling> gone;
      lock (live)
      {
        gone = live.FindAll(p => p.scope == scope);
        if (ambient == scope)
          ambient = null;
      }
      foreach (SOLNOTECPolling p in gone)
        p.Dispose();
    }

    public void Start(int seconds)
    {
      onConsole?.Invoke($"SOLNOTECPolling.Start({seconds})");
      lock (sync)
      {
        if (disposed)
          return;
        start = interval = Math.Max(1, seconds);
        timer?.Dispose();
        timer = new Timer(state => timedOut(), null, interval * 1000, Timeout.Infinite);
      }
    }

    public void Stop()
    {
      onConsole?.Invoke("SOLNOTECPolling.Stop()");
      lock (sync)
      {
        timer?.Dispose();
        timer = null;
      }
    }

    public void Failed()
    {
      lock (sync)
        interval = Math.Min(interval * 2, Math.Max(start, backoffMaximum));
    }

    public void Succeeded()
    {
      lock (sync)
        interval = start;
    }

    public void Dispose()
    {
      lock (sync)
        disposed = true;
      Stop();
      lock (live)
        live.Remove(this);
    }

    void timedOut()
    {
      lock (sync)
        if (timer == null)
          return;

      try
      {
        onTimedout?.Invoke();
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTECPolling.onTimedout", e);
      }

      lock (sync)
        timer?.Change(interval * 1000, Timeout.Infinite);
    }
  }
}
