/*
 * What a driver is and offers, set once by the driver and read by the extension base, its pages
 * and their controls: licence identity, the standard prompts (TCP host and port, login, polling),
 * and the page's look (title, icons, header parts, PIN lock, cover type).
 */
namespace SOLNOTEC.SDK
{
  public class CPLLCSDKDeviceSettings
  {
    public string licenseKey { get; set; } = string.Empty;
    public string licenseBundle { get; set; } = string.Empty;
    public bool isExtension { get; set; }
    public bool isDevice { get; set; }
    public bool isTesting { get; set; }
    public bool hasActions { get; set; }
    public bool hasEvents { get; set; }
    public bool hasEnableDisable { get; set; }
    public bool useSaveState { get; set; }

    public bool isTcp { get; set; }
    public string defHost { get; set; } = string.Empty;
    public int defPort { get; set; }
    public bool hasLogin { get; set; }
    public bool promptPolling { get; set; }

    /// <summary>
    /// Without a UI the page properties are not made.
    /// </summary>
    public bool hasUi { get; set; }
    public string uiTitle { get; set; } = string.Empty;
    public string iconOpen { get; set; } = string.Empty;
    public string iconClose { get; set; } = string.Empty;
    public string coverType { get; set; } = string.Empty;
    public bool hasHome { get; set; }
    public bool hasRoom { get; set; }
    public bool hasTileOnly { get; set; }
    public bool hasPin { get; set; }
  }
}
