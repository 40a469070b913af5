/*
 * The rest of the driver's extension: its module name, the display node that carries the
 * controller, and the connection request that goodLink queues.
 */
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Panasonic.Viera
{
  public partial class Extension
  {
    const string module = "Viera";
    const string ctrlZone = VieraDisplay.cDisplay;

    /// <summary>
    /// Connects to the configured host with the application ID and key saved at pairing.
    /// </summary>
    void bondingRequest(string appId, string key, int port, int tvPort)
    {
      string host = (Configuration.getString(PropertyKeys.Host) ?? string.Empty).Trim();
      lock (linkLock)
        viera.Link(host, port, appId, key, tvPort);
    }
  }
}
