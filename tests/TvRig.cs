/*
 * A TV stand-in on a free port of 127.0.0.1 with a driver controller linked to it, the lines the
 * stand-in prints, and a poll with a deadline for what happens on other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.Devices;
using TvStandIn;

namespace Tests
{
  /// <summary>
  /// Each rig owns one listening Television and one SOLNOTECViera, and Dispose closes them in that
  /// order.
  /// </summary>
  public sealed class TvRig : IDisposable
  {
    /// <summary>
    /// Picked once. startTv reuses it, so a restarted set answers at the same address.
    /// </summary>
    public readonly int tvPort = freePort();
    public readonly ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
    public readonly ConcurrentQueue<string> console = new ConcurrentQueue<string>();
    public readonly SOLNOTECViera viera = new SOLNOTECViera();
    /// <summary>
    /// Left writable because startTv replaces it after a test disposes the old one.
    /// </summary>
    public Television tv;
    readonly bool encrypted;
    readonly IDictionary<string, string> apps;

    public TvRig(bool encrypted = false, IDictionary<string, string> apps = null)
    {
      this.encrypted = encrypted;
      this.apps = apps;
      startTv();
      // The console lines are what tests search for entries such as "SOLNOTECViera._retryIn(225)".
      viera.setConsole(console.Enqueue);
    }

    public VieraDisplay display
    {
      get { return viera.display; }
    }

    public void startTv()
    {
      tv = new Television(tvPort, encrypted, apps, printed.Enqueue);
      tv.Start();
    }

    public void link(string appId = null, string key = null)
    {
      // The last argument is the local port for the set's event callbacks, picked fresh for each
      // link.
      viera.Link("127.0.0.1", tvPort, appId, key, freePort());
    }

    public bool saw(string line)
    {
      return printed.Contains(line);
    }

    public int count(string line)
    {
      return printed.Count(l => l == line);
    }

    public static int freePort()
    {
      // Binding port 0 lets the system choose a free port. The port is read and the listener
      // released before returning.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>
    /// Polls every 20 ms and fails the test with the message "timed out waiting for" plus what,
    /// once the deadline passes. The condition is checked before the clock, so a condition that is
    /// already true returns at once.
    /// </summary>
    public static void waitFor(Func<bool> condition, string what, int seconds = 10)
    {
      DateTime until = DateTime.UtcNow.AddSeconds(seconds);
      while (!condition())
      {
        if (DateTime.UtcNow > until)
          throw new Xunit.Sdk.XunitException("timed out waiting for " + what);
        Thread.Sleep(20);
      }
    }

    public void Dispose()
    {
      viera.Dispose();
      tv.Dispose();
    }
  }
}
