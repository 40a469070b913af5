/*
 * The security page and its alarm actions, through the example's panel driver as the host drives
 * it. The tests set the driver licensed, to begin behind the licence gate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SecurityPanel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;
using Mode = SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingMode;
using Operation = SOLNOTEC.BaseClass.EntityModel.SOLNOTECSecuritySystemArmingOperation;

namespace Tests
{
  public class SecurityTests
  {
    /// <summary>
    /// Builds the example's panel and PanelDriver from Program and records, in order, what the
    /// panel is sent and which events the driver raises. It restores a security code before any
    /// test runs.
    /// </summary>
    sealed class Rig : IDisposable
    {
      /// <summary>
      /// The command strings the panel callback receives, for example "arming operation ForceAway
      /// code 1234".
      /// </summary>
      public readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
      public readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();
      public readonly SOLNOTECSecuritySystemDevice panel;
      public readonly PanelDriver driver;

      /// <summary>
      /// Set licensed to false to check the licence gate. adjust edits the settings before the
      /// driver is built, because the settings are handed to its constructor.
      /// </summary>
      public Rig(bool licensed = true, Action<CPLLCSDKDeviceSettings> adjust = null)
      {
        panel = Program.panel(received.Enqueue);
        CPLLCSDKDeviceSettings settings = Program.settings();
        adjust?.Invoke(settings);
        driver = new PanelDriver(new DriverControllerCreationArgs("panel"), new DriverImplementationResources(), panel, settings);
        driver.EventRaised += events.Enqueue;
        driver.isLicensed = licensed;
        // The code is restored with spaces around it. Every command the tests expect carries just
        // "1234".
        var values = new Dictionary<string, DriverEntityValue?> { { CPLLCSDKDeviceSecurity.ioCode, new DriverEntityValue(" 1234 ") } };
        driver.ConfigurationController.ApplyConfigurationItemValues(Apply.RestoreValues, "Main", values);
      }

      public SOLNOTECSecuritySystem system
      {
        get { return panel.Capabilities.securitySystem; }
      }

      public object this[string key]
      {
        // Takes a fresh property snapshot on every read, so asserts see the state after the latest
        // action.
        get { return driver.GetPropertyValues()[key]; }
      }

      public void choose(string mode)
      {
        driver.RunAction(CPLLCSDKDeviceSecurity.cMode, new DriverEntityValue(mode));
      }

      /// <summary>
      /// Simulates a report from the panel: the test changes the system model, then alarms.Update
      /// lets the driver rebuild its properties from it. Changes made without this call, as in
      /// alarmActionRules, are only seen by later actions that read the model directly.
      /// </summary>
      public void report(Action<SOLNOTECSecuritySystem> change)
      {
        change(system);
        driver.alarms.Update();
      }

      public void Dispose()
      {
        driver.Dispose();
      }
    }

    [Fact]
    public void chosenModesReachThePanelWithTheCode()
    {
      using (var rig = new Rig())
      {
        Assert.Equal("Disarmed|Armed Away|Night", rig[CPLLCSDKDeviceSecurity.cMode + "Choices"]);

        rig.choose(CPLLCSDKDeviceSecurity.cAway);
        rig.choose("Night");
        rig.choose(CPLLCSDKDeviceSecurity.cDisarmed);
        rig.choose("Armed Stay");

        // Away is sent as the ForceAway operation, Night as a custom mode and Disarmed as the
        // Disarm operation, each with the trimmed code.
        Assert.Equal(new[] { "arming operation ForceAway code 1234", "custom mode Night code 1234", "arming operation Disarm code 1234" }, rig.received);
        // Choosing the custom mode raises an event named "Modes" followed by the mode.
        Assert.Contains("ModesNight", rig.events);
      }
    }

    [Fact]
    public void alarmActionsSetAndClearTheFlags()
    {
      using (var rig = new Rig())
      {
        rig.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnFireAlarm, null);
        Assert.True(rig.system.isFireAlarmActive && rig.system.isAlarmActive);
        // An active alarm sets the header text to mAv.
        Assert.Equal(SOLNOTECStatic.mAv, rig[SOLNOTECStatic.ioHeaderText]);

        rig.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnClearAlarms, null);
        Assert.False(rig.system.isFireAlarmActive || rig.system.isAlarmActive);
        // Exactly one alarm event and one cleared event are raised, in that order.
        Assert.Equal(new[] { CPLLCSDKDeviceSecurity.ceAlarm, CPLLCSDKDeviceSecurity.ceAlarmCleared }, rig.events);
      }
    }

    [Fact]
    public void lastLevelGivesEachZoneConditionOnce()
    {
      using (var rig = new Rig())
      {
        // Porch is reported as faulted, bypassed and missing, and appears twice in the area below.
        SOLNOTECBaseDevice both = Program.zone("Porch", true, true);
        both.Capabilities.securitySystemZone.hasIsMissing = true;
        both.Capabilities.securitySystemZone.isMissing = true;
        SOLNOTECBaseDevice unreported = Program.zone("Attic", true, false);
        // Attic's faulted flag is set, but with hasIsFaulted cleared it must not be listed at all.
        unreported.Capabilities.securitySystemZone.hasIsFaulted = false;
        var second = new SOLNOTECBaseDevice();
        // The duplicate Porch, the plain device with no zone capability and, below, the device
        // with no area capability must add no lines.
        second.Capabilities.securitySystemArea = new SOLNOTECSecuritySystemArea { zones = new List<SOLNOTECBaseDevice> { both, unreported, both, new SOLNOTECBaseDevice() } };
        List<SOLNOTECBaseDevice> areas = rig.panel.Capabilities.securitySystemAreaContainer.areas;
        areas.Add(second);
        areas.Add(new SOLNOTECBaseDevice());

        // The order runs area by area, and zone by zone within each area, listing faulted, then
        // bypassed, then missing. Front door and Garage come from the example panel's own area.
        Assert.Equal(new[] { "Faulted Zone(s): Front door", "Bypassed Zone(s): Garage", "Faulted Zone(s): Porch", "Bypassed Zone(s): Porch", "Missing Zone(s): Porch" },
                     rig.driver.page.GetLastLevel());
      }
    }

    [Fact]
    public void modeListFollowsSupportedOperations()
    {
      using (var rig = new Rig())
      {
        // With no supported operations and no custom mode, the choices fall back to Disarmed,
        // Armed Away and Armed Stay.
        rig.report(s => { s.supportedArmingOperations = new List<Operation>(); s.hasSetCustomArmingMode = false; });
        Assert.Equal("Disarmed|Armed Away|Armed Stay", rig[CPLLCSDKDeviceSecurity.cMode + "Choices"]);

        rig.report(s => s.supportedArmingOperations = new List<Operation> { Operation.StayInstant, Operation.ForceAwayBypass, Operation.Away });
        // Without a disarm operation, Disarmed drops out of the choices.
        Assert.Equal("Armed Away|Armed Stay", rig[CPLLCSDKDeviceSecurity.cMode + "Choices"]);
        rig.choose(CPLLCSDKDeviceSecurity.cAway);
        rig.choose(CPLLCSDKDeviceSecurity.cStay);
        // Away is sent as the Away operation even though ForceAwayBypass is listed before it, and
        // Stay is sent as StayInstant.
        Assert.Equal(new[] { "arming operation Away code 1234", "arming operation StayInstant code 1234" }, rig.received);
      }
    }

    [Fact]
    public void pendingChoiceShowsUntilReportedOrTimedOut()
    {
      using (var delayed = new Rig())
      using (var plain = new Rig())
      {
        // Only this rig has an exit delay running when its mode is chosen.
        delayed.report(s => { s.hasIsExitDelayActive = true; s.isExitDelayActive = true; });
        delayed.choose(CPLLCSDKDeviceSecurity.cAway);
        plain.choose(CPLLCSDKDeviceSecurity.cAway);
        plain.report(s => s.isReady = false);
        // The panel still reports Disarmed, yet the property keeps showing the pending choice.
        Assert.Equal(CPLLCSDKDeviceSecurity.cAway, plain[CPLLCSDKDeviceSecurity.cMode]);

        // Without an exit delay, the pending choice lapses within 25 seconds and the reported mode
        // shows again.
        TvRig.waitFor(() => (string)plain[CPLLCSDKDeviceSecurity.cMode] == CPLLCSDKDeviceSecurity.cDisarmed, "the reported mode after the timer", 25);
        // A running exit delay keeps the pending choice on show past that time.
        Assert.Equal(CPLLCSDKDeviceSecurity.cAway, delayed[CPLLCSDKDeviceSecurity.cMode]);

        delayed.report(s => { s.isExitDelayActive = false; s.armingMode = Mode.Stay; });
        // Once the delay ends, the mode the panel reports replaces the pending choice, even though
        // it differs from the one chosen.
        Assert.Equal(CPLLCSDKDeviceSecurity.cStay, delayed[CPLLCSDKDeviceSecurity.cMode]);
      }
    }

    [Fact]
    public void statusIconAndInformationFollowThePanel()
    {
      using (var rig = new Rig())
      {
        Assert.Equal(CPLLCSDKDeviceSecurity.cDisarmed, rig[SOLNOTECStatic.ioHeaderText]);
        Assert.Equal("iconOpen", rig[SOLNOTECStatic.ioWebViewIcon]);
        Assert.Equal(SOLNOTECStatic.mBd + CPLLCSDKDeviceSecurity.cDisarmed, rig["txtInformation0"]);
        Assert.Equal(SOLNOTECStatic.mFf, rig["txtInformation1"]);
        Assert.Equal("Example" + SOLNOTECStatic.naSpace + "P1", rig["txtInformation2"]);

        rig.report(s => { s.hasIsEntryDelayActive = true; s.isEntryDelayActive = true; s.hasIsExitDelayActive = true; s.isExitDelayActive = true; });
        // With both delays active, the status text is mBe.
        Assert.Equal(SOLNOTECStatic.mBe, rig[SOLNOTECStatic.ioDeviceStatusText]);
        rig.report(s => { s.isEntryDelayActive = false; s.armingMode = Mode.ForceAway; });
        Assert.Equal(SOLNOTECStatic.mAz, rig[SOLNOTECStatic.ioHeaderText]);
        // An armed mode switches the header to mAz and the icon to the closed one.
        Assert.Equal("iconClose", rig[SOLNOTECStatic.ioWebViewIcon]);
        rig.report(s => { s.isExitDelayActive = false; s.isBurglarAlarmActive = true; });
        Assert.Equal(SOLNOTECStatic.iAlertError, rig[SOLNOTECStatic.ioWebViewIcon]);
        // mFa must be on one of the first five information lines; its position is not fixed.
        Assert.Contains(SOLNOTECStatic.mFa, Enumerable.Range(0, 5).Select(i => rig["txtInformation" + i]));

        // Loss of availability is reported like any other change. The header becomes mBt, the icon
        // returns to open and the device shows unavailable.
        rig.report(s => rig.panel.isAvailable = false);
        Assert.Equal(SOLNOTECStatic.mBt, rig[SOLNOTECStatic.ioHeaderText]);
        Assert.Equal("iconOpen", rig[SOLNOTECStatic.ioWebViewIcon]);
        Assert.Equal(false, rig[SOLNOTECStatic.ioDeviceAvailable]);
        Assert.Equal("Example" + SOLNOTECStatic.naSpace + "P1", rig["txtInformation1"]);
        // Losing availability raises no cleared event, so the single alarm event is all there is.
        Assert.Equal(new[] { CPLLCSDKDeviceSecurity.ceAlarm }, rig.events);
      }
    }

    [Fact]
    public void disabledPageHoldsOnlyHeaderAndEmptyPage()
    {
      // Both settings are needed for the page to take the Enable action that is run below.
      using (var rig = new Rig(adjust: s => { s.hasEnableDisable = true; s.hasHome = true; }))
      {
        Assert.Contains("pageSecurity", (string)rig[SOLNOTECStatic.ioUpdateContent]);
        rig.driver.RunAction("Enable", new DriverEntityValue("false"));

        // Once disabled, the content is only the header, an empty pageSecurity page and the
        // footer.
        Assert.Equal(CPLLCSDKUIX.uiHeader(true, false) + CPLLCSDKUIX.uiPageBegin("pageSecurity", true) + CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter(),
                     rig[SOLNOTECStatic.ioUpdateContent]);
        Assert.Equal(SOLNOTECStatic.mFe, rig[SOLNOTECStatic.ioHeaderText]);
        Assert.False(rig.driver.isEnabled);
      }
    }

    [Fact]
    public void alarmActionRules()
    {
      using (var unlicensed = new Rig(licensed: false))
      using (var rig = new Rig())
      {
        unlicensed.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnTamperAlarm, null);
        // Without a licence, the alarm action leaves the flag unchanged.
        Assert.False(unlicensed.system.isTamperAlarmActive);

        rig.report(s => { s.hasIsMedicalAlarmActive = false; s.armingMode = Mode.None; });
        // Rebuilds the alarm actions from the model. When the panel does not report the medical
        // alarm, its action is removed.
        rig.driver.alarms.establishSetAlarms();
        Assert.DoesNotContain(CPLLCSDKDeviceSecuritySystem.cnMedicalAlarm, rig.driver.ActionNames());

        rig.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnBurglarAlarm, null);
        // A burglar alarm is refused while arming mode is None.
        Assert.False(rig.system.isBurglarAlarmActive || rig.system.isAlarmActive);
        // The mode is set without report. The next action still accepts the alarm, because it
        // reads the model directly.
        rig.system.armingMode = Mode.Away;
        rig.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnBurglarAlarm, null);
        rig.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnTamperAlarm, null);
        Assert.True(rig.system.isBurglarAlarmActive && rig.system.isTamperAlarmActive && rig.system.isAlarmActive);

        rig.panel.isAvailable = false;
        rig.driver.RunAction(CPLLCSDKDeviceSecuritySystem.cnClearAlarms, null);
        // While the panel is unavailable, clearing alarms leaves them active.
        Assert.True(rig.system.isAlarmActive);
      }
    }
  }
}
