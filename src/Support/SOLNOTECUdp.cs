/*
 * Finds this machine's address on the way to a host: a UDP socket is pointed at the host, which
 * sends nothing, and the address the system chose for it is read back.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace SOLNOTEC.Support
{
  public static class SOLNOTECUdp
  {
    /// <summary>
    /// Empty when the host cannot be resolved or reached.
    /// </summary>
    public static string localAddressFor(string host, Action<string> onConsole, Action<string, Exception> onException)
    {
      try
      {
        IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
          socket.Connect(address, 1900);
          string local = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
          onConsole?.Invoke($"SOLNOTECUdp.localAddressFor({host}) {local}");
          return local;
        }
      }
      catch (Exception e)
      {
        onException?.Invoke($"SOLNOTECUdp.localAddressFor({host})", e);
        return string.Empty;
      }
    }
  }
}
