/*
 * Drives a networked flat-panel display: it builds the display model, exposes it through the SDK
 * entity wrapper and runs PIN pairing from the configuration fields. The constructor passes a
 * prebuilt display and fixed settings to the base, attaches callbacks to the viera controller, and
 * registers configuration fields before linking the SDK entity. Each configuration pass runs three
 * stages in order, each only if no errors were recorded: rebuild and connect, submit a PIN, and
 * publish the definition. Pairing state lives in saved values: the last accepted PIN entry and the
 * application ID and key reported on pairing. Those saved values are fed back into the next
 * connection attempt.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Panasonic.Viera
{
  public partial class Extension : CPLLCSDKExtension
  {
    /// <summary>
    /// Wraps display as the SDK entity; every device change ends in sdk.Update.
    /// </summary>
    SOLNOTEC.SDK.EntityModel.AV.CPLLCSDKDeviceFlatPanelDisplay sdk;
    VieraDisplay display;
    SOLNOTECViera viera;
    /// <summary>
    /// Set at the start of Dispose so notPaired does not ask for a PIN while the controller is
    /// shutting down.
    /// </summary>
    volatile bool releasing;
    /// <summary>
    /// The host-port-tvPort string of the last connection queued, so unchanged settings are not
    /// reconnected.
    /// </summary>
    string bondURL = String.Empty;

    readonly object linkLock = new object();

    // Optional SDK custom constructor signature - has driver-specific input parameter available
    public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
      : base(args, resources, init(), getSDKDeviceSettings(), module) 
    {
      try
      {
        if (onConsole != null)
          onConsole($"++++++++Creating {module}  debug = {isTesting}");

        // Device is the object init returned to the base constructor, so the cast holds.
        display = (VieraDisplay)Device;
        viera = display.viera;
        viera.setConsole(isTesting ? toConsole : null);
        viera.onException = onException;
        viera.onError = onError;
        viera.onAdd = addedDevice;
        viera.onUpdate = deviceUpdated;
        viera.onNotPaired = notPaired;
        viera.onPaired = pairComplete;
        // Built with no input names or apps; the real lists are applied in ApplyConfigurationItems
        // once configuration is valid.
        display.build(null, null);
        display.media.nodes[ctrlZone].Entity = ControllerId;

        sdk = new SOLNOTEC.SDK.EntityModel.AV.CPLLCSDKDeviceFlatPanelDisplay(this, display);
        sdk.onConsole = toConsole;
        sdk.onException = onException;

        // The configuration fields must exist before sdk.Link.
        establishConfiguration();

        sdk.Link();
      }
      catch (Exception e)
      {
        onException("Constructor ", e);
      }
    }

    public override void Dispose()
    {
      if (onConsole != null)
        onConsole("<<<<<<<Extension dispose  >>>>>>>>>>>>>");

      releasing = true;
      // The controller is disposed before the SDK wrapper it reports to.
      viera?.Dispose();
      sdk?.Dispose();
      base.Dispose();
    }
    public override void debuggingChanged(bool on)
    {
      if (onConsole != null)
        onConsole($"-------- {module}     debuggingChanged   {on}   ---------------");

      viera?.setConsole(on ? toConsole : null);
    }

    /// <summary>
    /// Static so it can be passed to the base constructor. The display and its controller are
    /// created together, and the controller is reached back through display.viera.
    /// </summary>
    static VieraDisplay init()
    {
      VieraDisplay vd = new SOLNOTECViera().display;
      vd.Name = "Panasonic Viera";
      vd.URL = "https://arcyboyxgfk1gxf2zy9um2up4f89pnjusybpa5-h.local:443";

      vd.Capabilities.mediaContentContext = new SOLNOTEC.BaseClass.EntityModel.SOLNOTECMediaContentContext()
      {
        hasMicrophone = false,
        hasVideoCamera = false,
        videoDisplay = SOLNOTECMediaContentContextSuitability.Primary,
        speaker = SOLNOTECMediaContentContextSuitability.Secondary
      };

      return vd;
    }

    /// <summary>
    /// TCP with default port 55000 and no login prompt; the TV port field is separate.
    /// </summary>
    static CPLLCSDKDeviceSettings getSDKDeviceSettings()
    {
      return new CPLLCSDKDeviceSettings()
      {
        isExtension = true,
        licenseKey = "---- license key ----",
        isDevice = false,
        hasActions = false,
        hasEvents = false,
        hasEnableDisable = false,
        useSaveState = false,
        promptPolling = false,
        isTcp = true,
        defHost = string.Empty, defPort = 55000, hasLogin = false
      };
    }

    public override void licenseStateChanged(bool state)
    {
      if (onConsole != null)
        onConsole($"++++++++++++++ {module}.licenseStateChanged({state}) +++++++++++++++++");

      viera.enabled = state;
      // Available only when licensed, reachable and paired; losing the license marks the display
      // unavailable even while it is connected.
      display.isAvailable = state && viera.isReachable && viera.isPaired;

      sdk.licenseStateChanged(state);
      sdk.Update();
    }

    /// <summary>
    /// Registers the extension's fields between beginExtension and endExtension. The PIN entry, the
    /// extra apps and five input names at indexes 0 to 4 are user fields. The saved keys hold
    /// pairing state with no UI.
    /// </summary>
    void establishConfiguration()
    {
      if (onConsole != null)
        onConsole("--------establishConfiguration---------------");

      beginExtension(true, true);

      standardPromptsExtension();

      Configuration.addString(AttrKeyPin, "Name", "Bonjour Name", String.Empty);
      Configuration.addString(AttrKeyExtraApps, "Hosts", "Optional comma separated extra host names or IP addresses", string.Empty, false, false);
      Configuration.addString(inputNameKey(0), "Token Name", "Paired Token Name", String.Empty);
      for (int k = 1; k <= 4; k++)
      {
        Configuration.addString(inputNameKey(k), $"Token Name {k}", $"Token Name {k} for Token {k}", String.Empty);
      }
      // Default 55010, accepted range 1024 to 65535.
      Configuration.addNumber(AttrKeyTVPort, "Port", "TCP port for TV (10 digits special)", 55010, 1024, 65535);

      Configuration.addPolling(30, 30, 3600);

      // ----- internal
      Configuration.addSaved<string>(SavedAppId, string.Empty);
      Configuration.addSaved<string>(SavedAppKey, string.Empty);
      Configuration.addSaved<string>(SavedPin, String.Empty);

      Configuration.errorsOn(ErrorKeyToken, new string[] { AttrKeyPin });

      endExtension(ApplyConfigurationItems);
    }

    static string inputNameKey(int input)
    {
      return $"{AttrKeyInputNamePrefix}{input}";
    }

    /// <summary>
    /// Returns the five input-name fields, indexes 0 to 4, trimmed. Missing values become empty
    /// strings, so the list always has five entries in order.
    /// </summary>
    List<string> getInputNames()
    {
      if (onConsole != null)
        onConsole("----getInputNames----");

      return (from input in Enumerable.Range(0, 5)
              select (Configuration.getString(inputNameKey(input)) ?? string.Empty).Trim()).ToList();
    }

    /// <summary>
    /// Splits the extra apps field on commas or semicolons and drops blank entries; each entry
    /// becomes its app name paired with its launch id: the id of a 'name=id' entry, else a known
    /// app's id, else empty. Example: "a, b=1;;c " gives a, b paired with 1, and c.
    /// </summary>
    List<KeyValuePair<string, string>> getExtraApps()
    {
      if (onConsole != null)
        onConsole("----getExtraApps----");

      return (from m in (Configuration.getString(AttrKeyExtraApps) ?? string.Empty).Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => !String.IsNullOrEmpty(s))
              select new KeyValuePair<string, string>(VieraDisplay.appName(m), VieraDisplay.appFor(m))).ToList();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      try
      {
        if (onConsole != null)
          onConsole($"-------- {module}        ApplyConfigurationItems     was {action}  {stepId} ---------------");

        // AllFields gets no errors and no processing.
        if (stepId == "AllFields")
        {
          return null;
        }

        base.ApplyConfigurationItems(action, stepId, values);

        // Each stage rechecks eDict, so a stage that records an error stops the later ones in the
        // same pass.
        if (eDict.Count == 0)
        {
          viera.pollingSeconds = Configuration.getPollingSeconds();

          display.build(getInputNames(), getExtraApps());
          goodLink();
        }

        if (eDict.Count == 0)
        {
          goodAuth();
        }

        if (eDict.Count == 0)
        { // success
          RaiseDefinitionChangedEvent();
          sdk.Update();

          // Reached only on a fully clean pass; the base onEnd then reports an expired license.
          onEnd(); // extension created

          if (onConsole != null)
            onConsole("--------Good Config---------------");
        }
      }
      catch (Exception e)
      {
        onException("Error parsing dynamic config", e);
      }

      return handleApplyConfigurationItemsReturn();
    }

    public override void onUpdate()
    {
      if (onConsole != null)
        onConsole("--------onUpdate---------------");

      sdk.Update();
    }

    /// <summary>
    /// Queues a connection when host, port or TV port changed. Example: host tv, port 55000, TV
    /// port 55010 gives the key "tv-55000-55010"; a second pass with the same values returns early.
    /// </summary>
    void goodLink()
    {
      if (onConsole != null)
        onConsole("--------goodLink---------------");

      string host = (Configuration.getString(PropertyKeys.Host) ?? string.Empty).Trim();
      int port = (int)Configuration.getLong(PropertyKeys.Port);
      int tvPort = (int)Configuration.getLong(AttrKeyTVPort);
      string url = $"{host}-{port}-{tvPort}";
      if (host == string.Empty || url == bondURL)
        return;

      // bondURL is left unchanged here, so the first pass after values are restored still queues
      // the connection.
      if (!Configuration.isRestored)
      {
        if (onConsole != null)
          onConsole("--------delay for restore---------------");

        return;
      }

      bondURL = url;

      // Application ID and key saved by pairComplete on an earlier pairing; empty strings before
      // the first pairing.
      string appId = Configuration.getSaved<string>(SavedAppId, string.Empty) ?? string.Empty;
      string key = Configuration.getSaved<string>(SavedAppKey, string.Empty) ?? string.Empty;

      // Runs on a pool thread so the configuration pass does not wait on the network.
      ThreadPool.QueueUserWorkItem(
        new WaitCallback(delegate (object state)
        {
          bondingRequest(appId, key, port, tvPort);
      }), null);
    }

    /// <summary>
    /// Sends the entered PIN to the set. An empty entry, or one equal to the last accepted entry,
    /// is skipped. Without a host, encryption or reachability it returns without recording an
    /// error.
    /// </summary>
    void goodAuth()
    {
      if (onConsole != null)
        onConsole("--------goodAuth---------------");

      string pin = (Configuration.getString(AttrKeyPin) ?? string.Empty).Trim();
      string savedPin = Configuration.getSaved<string>(SavedPin, String.Empty);
      if (savedPin == null)
        savedPin = string.Empty;

      if (pin == string.Empty || pin == savedPin)
        return;

      if (viera.host == string.Empty || !viera.isEncrypted || !viera.isReachable)
      {
        if (onConsole != null)
          onConsole("--------stre aut but cant---------------");
        return;
      }

      // Without a PIN on screen the entry cannot be checked, so the set is asked to show one and
      // the field is flagged.
      if (!viera.isPinShown)
      {
        if (onConsole != null)
          onConsole("--------We should have pin displayed already---------------");
        viera.requestPin("Enter it");
        invalidToken();
        return;
      }

      bool? res = viera.authorizePin(pin);

      if (onConsole != null)
        onConsole($"--------{module} viera.authorizePin  openness = {res}");

      // true stores the entry so later passes skip it; false flags the field and asks for a new
      // PIN; null only flags the field.
      if (res == true)
      {
        Configuration.storeSaved(SavedPin, pin, ConfigurationController);
      }
      else
      {
        invalidToken();
        if (res == false)
          viera.requestPin("Enter it");
      }
    }

    /// <summary>
    /// Clears the accepted entry, so the user can type the same PIN again and goodAuth will resend
    /// it.
    /// </summary>
    void notPaired()
    {
      if (onConsole != null)
        onConsole("--------notPaired---------------");

      if (releasing || viera.isPinShown)
        return;

      Configuration.storeSaved(SavedPin, string.Empty, ConfigurationController);

      viera.requestPin("Enter it");
    }

    /// <summary>
    /// Saved values that goodLink passes to bondingRequest on the next connection.
    /// </summary>
    void pairComplete(string appId, string key)
    {
      if (onConsole != null)
        onConsole("--------pairComplete---------------" + appId);

      Configuration.storeSaved(SavedAppId, appId, ConfigurationController);
      Configuration.storeSaved(SavedAppKey, key, ConfigurationController);
    }

    void onError(string description)
    {
      onErrorLog(description);
    }

    void addedDevice(SOLNOTECBaseDevice device)
    {
      sdk?.Update();
    }

    void deviceUpdated(SOLNOTECBaseDevice device)
    {
      sdk?.Update();
    }

    // Device specific Configuration
    const string AttrKeyTVPort = "TVPort";

    // internal - saved no GUI
    const string SavedPin = "SavedBonjourName";

    const string SavedAppId = "SkipInvalidation";
    const string SavedAppKey = "SkipInvalidationToken";
    const string AttrKeyExtraApps = "HostNames";

    const string AttrKeyPin = "bonjourName";

    const string AttrKeyInputNamePrefix = "tokenName";

    const string ErrorKeyToken = "uix.invalidToken";
  }
}
