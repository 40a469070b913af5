/*
 * Adds licensing, switchable debug logging and a versioned reconnect loop to the extension base
 * that the driver classes derive from. The constructor wires the device and settings, then sets up
 * licensing before debugging, so the license state exists before any logging hooks fire.
 * Subclasses call linkAgain when a connection fails and linkDone when it succeeds. A shared
 * version counter under polLock makes callbacks from an older retry cycle, or any callback after
 * Dispose, do nothing. Configuration passes go through ApplyConfigurationItems, which applies
 * license-key edits and, on the first test-only pass, drops pending reconnect errors.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Ext = SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Host
{
  public class CPLLCSDKExtension : Ext.CPLLCSDKExtensionBase
  {
    LicenseKey _key;

    internal LicenseKey licenseKey
    {
      get {return _key;}
      set {_key = value;}
    }

    SOLNOTECDebugSwitch _licenseDebug;

    internal SOLNOTECDebugSwitch licenseDebug
    {
      get {return _licenseDebug;}
      set {_licenseDebug = value;}
    }

    internal SOLNOTECLogger licenseLogger
    {
      get {return licenseDebug.Logger;}
    }

    /// <summary>
    /// Only set by establishLicense, from the executing assembly's name.
    /// </summary>
    bool _isLicenseManager;

    public bool isLicenseManager
    {
      get {return _isLicenseManager;}
    }

    void islicenseManager(bool value)
    {
      _isLicenseManager = value;
    }

    /// <summary>
    /// Only set from nativePools in the constructor, so it is always false.
    /// </summary>
    bool _useNativePools;

    public bool useNativePools
    {
      get {return _useNativePools;}
    }

    void useNativepools(bool value)
    {
      _useNativePools = value;
    }

    /// <summary>
    /// Guards polling, polVersion, polThread and thrVersion, which are shared between config
    /// threads and the retry callbacks.
    /// </summary>
    readonly object polLock = new object();
    /// <summary>
    /// Set once by Dispose and never cleared, so every later linkAgain and doLink returns at once.
    /// </summary>
    volatile bool releasing;
    SOLNOTECPolling polling;
    /// <summary>
    /// Bumped on every linkDone or Dispose; a retry callback whose captured version differs is
    /// stale and is ignored.
    /// </summary>
    int polVersion;
    /// <summary>
    /// The thread currently running a link delegate and the version it started under; reentrant
    /// linkAgain calls from inside link compare these two.
    /// </summary>
    Thread polThread;
    int thrVersion;
    /// <summary>
    /// hadValidationOnly is true only for a TestValuesForStep pass made before any other
    /// non-restore step has run; validationOnly records whether such a step has run yet.
    /// </summary>
    bool hadValidationOnly;
    bool validationOnly = true;

    protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
      : base(args, resources, "1.0.0-6075.4466.3ebed7")
    {
      // Assigned before the try block, so it is set even when the rest of construction throws.
      SOLNOTECPolling.ambient = this;

      try
      {
        Entity = this;
        Base = this;
        Device = device;
        Settings = settings;

        _module = module;

        useNativepools(nativePools(args));
        licenseDebug = new SOLNOTECDebugSwitch(System.Reflection.Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting());
        onConsole = console;

        isTesting = licenseDebug.isOn;
        Settings.isTesting = isTesting;

        if (!Settings.hasUi)
          removePropertiesUI();

        if (onConsole != null)
          onConsole($"SDK testing defaulted as: {isTesting}");

        // License comes first because establishDebugging's callbacks may report license state.
        establishLicense();
        establishDebugging();
      }
      catch (Exception e)
      {
        onException("Error in extension constructor:", e);
      }
    }

    void console(string s)
    {
      licenseDebug.Log(s);
    }

    public override void Dispose()
    {
      if (onConsole != null)
        onConsole("Disposing SDK extension....");

      licenseKey?.Dispose();
      licenseDebug?.Dispose();

      // Passing true sets releasing before the polling timer is disposed, so a callback already in
      // flight finds releasing and skips link.
      changeVersion(true);

      SOLNOTECPolling.release(this);
      base.Dispose();
    }

    /// <summary>
    /// Arms or re-arms the backoff timer that will run link later. The first call creates the timer
    /// and starts it at 60; each call then reports a failure so the backoff grows, capped at 900.
    /// The callback captures the current version, so a linkDone in between turns it into a no-op.
    /// </summary>
    protected void linkAgain(Action link)
    {
      onConsole?.Invoke($"--------linkAgain before lock---------------");

      lock (polLock)
      {
        if (releasing)
          return;

        // True only when link is running on this thread and the version was changed from another
        // thread since it started; that stale link then cannot re-arm polling.
        if (polThread == Thread.CurrentThread && thrVersion != polVersion)
        { // Called from "link" 
          onConsole?.Invoke($"-------->Link Polling from Link<------");
          return;
        }

        int ver = polVersion;
        bool establishing = (polling == null);
        if (establishing)
        {
          polling = new SOLNOTECPolling();
          polling.scope = this;
          polling.onException = onException;
          polling.backoffMaximum = 900;
        }

        // Replaced on every call, so only the newest link delegate runs.
        polling.onTimedout = () => doLink(link, ver);

        if(establishing) polling.Start(60);
        polling.Failed();
      }
    }

    /// <summary>
    /// Timer callback. It checks the captured version under the lock, then runs link outside the
    /// lock so link can call linkAgain or linkDone without deadlocking.
    /// </summary>
    void doLink(Action link, int ver)
    {
      if (onConsole != null)
        onConsole($"====>  doLink  ={ver}");

      lock (polLock)
      {
        if (releasing || ver != polVersion)
          return;

        // Recorded so linkAgain and changeVersion can recognise calls made from inside link.
        polThread = Thread.CurrentThread;
        thrVersion = ver;
      }

      try
      {
        if (link != null)
          link();
      }
      finally
      {
        // Cleared even when link throws, otherwise later linkAgain calls from this thread would be
        // misread as reentrant.
        lock (polLock)
        {
          polThread = null;
        }
      }
    }

    /// <summary>
    /// Call after a successful connection: it invalidates outstanding callbacks and drops the
    /// timer, so the next linkAgain starts a fresh cycle from the initial interval.
    /// </summary>
    protected void linkDone()
    {
      if (onConsole != null)
        onConsole($"--------linkDone---------------");

      changeVersion(false);
    }

    /// <summary>
    /// Bumps the version and detaches the timer under the lock, then disposes it outside the lock.
    /// If called from inside link, thrVersion follows the new version, so a later linkAgain from
    /// that same link is still allowed.
    /// </summary>
    void changeVersion(bool release)
    {
      if (onConsole != null)
        onConsole($"--------changeVersion releasing={release}---------------");

      SOLNOTECPolling p;
      lock (polLock)
      {
        if (release)
          releasing = true;

        ++polVersion;

        if (polThread == Thread.CurrentThread)
          thrVersion = polVersion;

        p = polling;
        polling = null;
      }

      if (p != null)
        p.Dispose();
    }

    protected void establishDebugging()
    {
      if (onConsole != null)
        onConsole($"--------establishDebugging---------------");

      licenseDebug.onException = onException;
      // Console output from the debug switch is only routed while testing is on.
      licenseDebug.onConsole = isTesting ? toConsole : null;
      licenseDebug.onChanged = debugOnChanged;
      licenseDebug.alsoOn = alsoOn;
      licenseDebug.Start();
    }

    void debugOnChanged(bool on)
    {
      // Reads the switch's current isOn instead of the argument, so the state applied is whatever
      // the switch holds when the handler runs.
      bool isOn = licenseDebug.isOn;

      isTesting = isOn;
      Settings.isTesting = isOn;

      licenseDebug.onConsole = isOn ? toConsole : null;

      if (onConsole != null)
        onConsole($"Debug State = {isOn}  nd = {Configuration != null}");

      if (Configuration != null)
        Configuration.onConsole = isOn ? toConsole : null;

      debuggingChanged(isOn);
    }

    public virtual void debuggingChanged(bool on)
    {
    }

    /// <summary>
    /// Picks one of two modes. The assembly named soft-on is always licensed and creates no
    /// LicenseKey. Any other assembly builds a LicenseKey from the settings' ID and bundle and
    /// follows its later changes through licenseChanges.
    /// </summary>
    protected void establishLicense()
    {
      string name = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
      islicenseManager(name == "soft-on");

      if (onConsole != null)
        onConsole($"--------establishLicense    module {name}   isLicenseManager {isLicenseManager}---------------");

      if (isLicenseManager)
      {
        isLicensed = true;
        return;
      }

      licenseKey = new LicenseKey(System.Reflection.Assembly.GetExecutingAssembly(), 7200);
      licenseKey.setID(Settings.licenseKey);
      licenseKey.setBundle(Settings.licenseBundle);
      isLicensed = licenseKey.isLicensed;
      // Hooked after isLicensed is seeded, so licenseChanges only fires its events on a real
      // change.
      licenseKey.onLicensed = licenseChanges;
    }

    public override void onEnd(bool reset)
    {
      if (onConsole != null)
        onConsole($"onEnd({reset}) {isLicensed}");

      base.onEnd(reset);

      // Runs after base.onEnd, so the unlicensed state is reported once setup has finished.
      if (!isLicensed)
        onLicenseExpired();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, DriverEntityValue?> values)
    {
      if (onConsole != null)
        onConsole($"===========ApplyConfigurationItems==============was {action}  {stepId}");

      // Example: the first call is TestValuesForStep on step "A", so hadValidationOnly is true and
      // validationOnly becomes false; the next TestValuesForStep gives false.
      hadValidationOnly = validationOnly && action == DataDrivenConfigurationController.ApplyConfigurationAction.TestValuesForStep;

      // RestoreValues passes and the AllFields step do not end the validation-only phase.
      if (action != DataDrivenConfigurationController.ApplyConfigurationAction.RestoreValues && stepId != "AllFields")
        validationOnly = false;

      // AllFields is answered with no errors and skips base processing entirely.
      if (stepId == "AllFields")
        return null;

      base.ApplyConfigurationItems(action, stepId, values);

      // The key is only re-applied when the base pass reported no errors; the license manager has
      // no LicenseKey.
      if(eDict.Count == 0 && !isLicenseManager)
      {
        bool has = Attributes.ContainsKey(AttrKeyLicense);
        bool chg = has && Attributes[AttrKeyLicense].Changed;
        // Cached only when the attribute changed, so an unchanged pass hands applyKey the
        // previously cached value.
        if (chg)
          _licenseKey = Configuration.getString(AttrKeyLicense);
        licenseKey.applyKey(has, chg, _licenseKey);
      }

      if (onConsole != null)
        onConsole("===========ApplyConfigurationItems==============returning");

      return handleApplyConfigurationItemsReturn();
    }

    protected void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
    {
      if (onConsole != null)
        onConsole($"--------establishConfiguration---------------");

      CPLLCIO.fillIn(Configuration.Args.Definition.Items);

      ConfigurationController
        = new DelegateDataDrivenConfigurationController(Configuration.Args, func);

      Configuration.ConfigurationController = ConfigurationController;
    }

    /// <summary>
    /// Always false regardless of args.
    /// </summary>
    public static bool nativePools(DriverControllerCreationArgs args)
    {
      return false;
    }

    public ConfigurationItemErrors handleApplyConfigurationItemsReturn()
    {
      if (onConsole != null)
        onConsole($"     hadValidationOnly={hadValidationOnly}");

      // Only on the first test-only pass and while a retry timer exists: every error whose value
      // is uix.linkAgain is removed, so a connection still being retried does not fail validation.
      // Keys are gathered first because eDict cannot be changed while it is enumerated.
      if (hadValidationOnly)
      {
        bool linking;
        lock (polLock)
        {
          linking = polling != null;
        }
        if (linking)
        {
          System.Collections.Generic.List<string> keys = new System.Collections.Generic.List<string>();

          foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in eDict)
          {
            if (kvp.Value == "uix.linkAgain")
              keys.Add(kvp.Key);
          }

          foreach (string s in keys)
            eDict.Remove(s);

          if (keys.Count > 0 && onConsole != null)
            onConsole($"<<<<<<<<<<<<<<<<<<<<<<lGood Link removing error<<<<<<<<<<<<<<<<<<<");
        }
      }

      return base.handleApplyConfigurationItemsReturn();
    }

    protected void invalidIPAddress()
    {
      if (onConsole != null)
        onConsole($"--------invalidIPAddress---------------");

      CPLLCIO.invalidIPAddress(eDict, Configuration);
    }

    protected void invalidUsernamePassword()
    {
      if (onConsole != null)
        onConsole($"--------invalidUsernamePassword---------------");

      CPLLCIO.invalidUsernamePassword(eDict, Configuration);
    }

    protected void invalidToken()
    {
      if (onConsole != null)
        onConsole($"--------invalidToken---------------");

      CPLLCIO.invalidToken(eDict, Configuration);
    }

    protected void invalidURL()
    {
      if (onConsole != null)
        onConsole($"--------invalidURL---------------");

      CPLLCIO.invalidURL(eDict, Configuration);
    }

    /// <summary>
    /// Lets the SDK's init logger turn debugging on; a missing Resources or logger counts as off.
    /// </summary>
    bool alsoOn()
    {
      return Resources?.InitLogger?.DebugEnabled ?? false;
    }

    void licenseChanges()
    {
      if (onConsole != null)
        onConsole($"--------licenseChanges---------------{licenseKey.isLicensed} {isLicensed}");

      // Ignores repeated notifications with the same state, so onIsLicensed or onLicenseExpired
      // and licenseStateChanged fire once per transition.
      if (isLicensed == licenseKey.isLicensed)
        return;

      isLicensed = licenseKey.isLicensed;

      if (isLicensed)
        onIsLicensed();
      else
        onLicenseExpired();

      licenseStateChanged(isLicensed);
    }
  }
}
