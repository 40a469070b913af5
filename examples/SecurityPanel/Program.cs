/*
 * The library example of the security page: it plays a panel (a device that arms as it is told,
 * with zones) and the host, drives the panel driver's page and alarm actions as the host would,
 * and prints what the panel received and the page's properties.
 *   dotnet run --project examples/SecurityPanel
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.EntityModel;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace SecurityPanel
{
  public static class Program
  {
    /// <summary>
    /// Builds a zone as a plain base device whose only capability is securitySystemZone. Fault and
    /// bypass are marked as reported, while hasIsTampered and hasIsMissing keep their default
    /// false, so tamper and loss count as not reported.
    /// </summary>
    public static SOLNOTECBaseDevice zone(string name, bool faulted, bool bypassed)
    {
      var z = new SOLNOTECBaseDevice { Name = name };
      z.Capabilities.securitySystemZone = new SOLNOTECSecuritySystemZone { hasIsFaulted = true, isFaulted = faulted, hasIsBypassed = true, isBypassed = bypassed };
      return z;
    }

    /// <summary>
    /// A panel that supports Disarm, ForceAway and AwayInstant, custom modes Night and Armed Away,
    /// the four alarms, and one area of zones.
    /// </summary>
    public static SOLNOTECSecuritySystemDevice panel(Action<string> received)
    {
      var device = new SOLNOTECSecuritySystemDevice { Name = "Panel", Manufacturer = "Example", Model = "P1", isAvailable = true };
      var area = new SOLNOTECBaseDevice { Name = "House" };
      // Front door is faulted, Garage is bypassed and Hall is neither, so each zone state appears
      // once in the single area.
      area.Capabilities.securitySystemArea = new SOLNOTECSecuritySystemArea
      {
        zones = new List<SOLNOTECBaseDevice> { zone("Front door", true, false), zone("Garage", false, true), zone("Hall", false, false) }
      };
      device.Capabilities.securitySystemAreaContainer = new SOLNOTECSecuritySystemAreaContainer { areas = new List<SOLNOTECBaseDevice> { area } };
      // All four alarm flags are reported but left false, and isReady is true. Entry and exit
      // delays and power and telco failures keep their has flags false. Each callback prints none
      // for a null code, so the output shows whether a code was passed.
      device.Capabilities.securitySystem = new SOLNOTECSecuritySystem
      {
        hasArmingMode = true, armingMode = SOLNOTECSecuritySystemArmingMode.Disarmed,
        hasSupportedArmingOperations = true,
        supportedArmingOperations = new List<SOLNOTECSecuritySystemArmingOperation>
        {
          SOLNOTECSecuritySystemArmingOperation.Disarm, SOLNOTECSecuritySystemArmingOperation.ForceAway, SOLNOTECSecuritySystemArmingOperation.AwayInstant
        },
        hasSetCustomArmingMode = true, customArmingOperations = new List<string> { "Night", "Armed Away", "" },
        hasIsAlarmActive = true, hasIsBurglarAlarmActive = true, hasIsFireAlarmActive = true,
        hasIsMedicalAlarmActive = true, hasIsTamperAlarmActive = true, hasIsReady = true, isReady = true,
        onSetArmingMode = (operation, code) => received($"arming operation {operation} code {code ?? "none"}"),
        onSetCustomArmingMode = (mode, code) => received($"custom mode {mode} code {code ?? "none"}"),
      };
      return device;
    }

    /// <summary>
    /// Page settings: a device with events and a UI titled Security, plus the names of its open and
    /// close icons.
    /// </summary>
    public static CPLLCSDKDeviceSettings settings()
    {
      return new CPLLCSDKDeviceSettings
      {
        isDevice = true, hasEvents = true, hasUi = true, uiTitle = "Security", iconOpen = "iconOpen", iconClose = "iconClose"
      };
    }

    public static int Main(string[] args)
    {
      var creation = new DriverControllerCreationArgs("panel-1");
      // The using block disposes the driver on exit, and PanelDriver.Dispose disposes the page
      // before the base extension.
      using (var driver = new PanelDriver(creation, new DriverImplementationResources(), panel(text => Console.WriteLine($"panel received: {text}")), settings()))
      {
        // Both handlers are attached only after the driver is built, so only errors and events
        // raised from here on are printed.
        driver.ErrorLogged += text => Console.WriteLine($"error: {text}");
        driver.EventRaised += name => Console.WriteLine($"event: {name}");
        // One dictionary, holding only the io code entry with the value 1234, serves both passes
        // on step Main: first as restored values, then as the values applied for the step.
        var values = new Dictionary<string, DriverEntityValue?> { { CPLLCSDKDeviceSecurity.ioCode, new DriverEntityValue("1234") } };
        driver.ConfigurationController.ApplyConfigurationItemValues(Apply.RestoreValues, "Main", values);
        driver.ConfigurationController.ApplyConfigurationItemValues(Apply.ApplyValuesForStep, "Main", values);

        Console.WriteLine($"actions: {string.Join(" ", driver.ActionNames())}");
        Console.WriteLine($"modes: {driver.GetPropertyValues()[CPLLCSDKDeviceSecurity.cMode + "Choices"]}");
        // cAway is a page constant and Night is one of the panel's custom modes. The panel
        // received line printed for each run shows which panel callback it reached.
        foreach (string choice in new[] { CPLLCSDKDeviceSecurity.cAway, "Night" })
        {
          Console.WriteLine($"host chooses {choice}");
          driver.RunAction(CPLLCSDKDeviceSecurity.cMode, new DriverEntityValue(choice));
        }

        Console.WriteLine("host runs securityFireAlarm (refused: the driver is unlicensed)");
        driver.RunAction("securityFireAlarm", null);
        // Reading the flag back from the device the page holds shows whether the refused action
        // changed it.
        Console.WriteLine($"fire alarm active: {driver.page.GetSecuritySystem().Capabilities.securitySystem.isFireAlarmActive}");

        foreach (string line in driver.page.GetLastLevel())
          Console.WriteLine($"zone: {line}");
        var scenes = new SOLNOTECListButtonsDevice { Name = "Scenes", buttons = new List<string> { "Home", "Away", "Night" } };
        scenes.onButtonPressed = label => Console.WriteLine($"scenes received: {label}");
        // The interlock ties the scenes device to the driver with the string scene and the number
        // 3. Current is printed before and after the host presses scene2, which shows what the
        // press changed.
        var interlock = new CPLLCSDKDeviceListInterlock(driver, scenes, "scene", 3);
        interlock.setMode("Away");
        Console.WriteLine($"interlocked list: {interlock.Current}; host presses scene2");
        driver.RunAction("scene2", null);
        Console.WriteLine($"interlocked list: {interlock.Current}");

        // Values that are empty strings are skipped. A non-string value casts to null, which
        // differs from the empty string, so it is kept. Keys are sorted with the default string
        // comparer.
        foreach (KeyValuePair<string, object> p in driver.GetPropertyValues().Where(p => p.Value as string != string.Empty).OrderBy(p => p.Key))
          Console.WriteLine($"property {p.Key} = {p.Value}");
      }
      return 0;
    }
  }
}
