/*
 * Runs a callback after a delay, once or again at every interval until disposed. The delay is in
 * milliseconds or in seconds: (cb, 250, true, true) runs every 250 ms, (cb, 60, false, false) once
 * after a minute.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECTimer : IDisposable
  {
    readonly Timer timer;

    public SOLNOTECTimer(Action callback, int time, bool repeat, bool milliseconds)
    {
      int due = milliseconds ? time : time * 1000;
      timer = new Timer(state => callback(), null, due, repeat ? due : Timeout.Infinite);
    }

    public void Dispose()
    {
      timer.Dispose();
    }
  }
}
