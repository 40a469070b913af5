/*
 * The driver from its start, as the host drives it: configuration and connection, source and app
 * selection from the input-name and extra-apps fields, PIN pairing through the PIN field, the
 * licence gate, the host's debug flag, and the configuration rules.
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.EntityModel.AV;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Panasonic.Viera;
using SOLNOTEC.Support;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
  public class ExtensionTests
  {
    /// <summary>
    /// Reads true once the display is connected and usable. It stays false while the driver is
    /// unlicensed, as the licence test shows.
    /// </summary>
    const string available = SOLNOTECStatic.ioDeviceAvailable;

    [Fact]
    public void configuredDriverConnects()
    {
      using (var host = new HostRig())
      {
        // Set before configuring so that commands pass the licence gate.
        host.driver.isLicensed = true;
        // Null means neither the test step nor the apply step reported errors.
        Assert.Null(host.configure());

        TvRig.waitFor(() => Equals(host.property(available), true), "the display to read available");
        TvRig.waitFor(() => Equals(host.property(CPLLCSDKDeviceFlatPanelDisplay.ioVolume), 0.2), "the set's volume");
        Assert.True(host.driver.RunAction("powerToggle", null));
        TvRig.waitFor(() => host.printed.Contains("key NRC_CKEYPOWER-ONOFF"), "the power key");
      }
    }

    [Fact]
    public void routesToNamedInputsAndToAppsFromTheExtraAppsField()
    {
      using (var host = new HostRig(apps: new Dictionary<string, string> { { "Prime Video", "0A1B" } }))
      {
        host.driver.isLicensed = true;
        // Nothing matches no app on the set and no known app, so routing to it launches nothing.
        host.set("HostNames", "Prime Video,YouTube=0387878700000014,Browser,Nothing");
        // Names HDMI 2 Console. HDMI 3 has no name and is listed with an empty label.
        host.set("tokenName2", "Console");
        Assert.Null(host.configure());
        TvRig.waitFor(() => Equals(host.property(available), true), "the display to read available");

        string listed = (string)host.property(CPLLCSDKDeviceFlatPanelDisplay.ioSources);
        Assert.Contains($"{VieraDisplay.hdmiId(2)}=Console, {VieraDisplay.hdmiId(3)}=", listed);
        // Apps take slots 1 to 4 in the field's order and are listed after the inputs.
        Assert.EndsWith($"{VieraDisplay.appId(1)}=Prime Video, {VieraDisplay.appId(2)}=YouTube, {VieraDisplay.appId(3)}=Browser, {VieraDisplay.appId(4)}=Nothing", listed);

        host.driver.RunAction("route", new DriverEntityValue(VieraDisplay.hdmiId(2)));
        TvRig.waitFor(() => Equals(host.property(CPLLCSDKDeviceFlatPanelDisplay.ioSource), VieraDisplay.hdmiId(2)), "HDMI 2 selected");
        for (int slot = 1; slot <= 4; slot++)
          host.driver.RunAction("route", new DriverEntityValue(VieraDisplay.appId(slot)));
        host.driver.RunAction("route", new DriverEntityValue(VieraDisplay.hdmiId(3)));
        // The wait relies on commands reaching the set in order: once the HDMI 3 key appears, the
        // app launches routed before it are already in printed.
        TvRig.waitFor(() => host.printed.Contains("key NRC_CKEYHDMI3-ONOFF"), "the HDMI 3 key after the apps");

        Assert.Contains("key NRC_CKEYHDMI2-ONOFF", host.printed);
        // Apps found on the set or among the known apps launch with 040000 00, and an explicit id
        // launches with 050000 01.
        Assert.Equal(new[] { "launch 040000 00 0A1B", "launch 050000 01 0387878700000014", "launch 040000 00 " + VieraDisplay.knownApps["Browser"] },
          host.printed.Where(line => line.StartsWith("launch ")));
      }
    }

    [Fact]
    public void pairsThroughPinFieldAndRestoresThePairing()
    {
      using (var host = new HostRig(encrypted: true))
      {
        host.driver.isLicensed = true;
        Assert.Null(host.configure());
        TvRig.waitFor(() => host.tv.pin != string.Empty, "a PIN on the set");

        // Adding one and wrapping to four digits gives a PIN that is sure to be wrong; for example
        // 9999 becomes 0000.
        host.set("bonjourName", ((int.Parse(host.tv.pin) + 1) % 10000).ToString("d4"));
        ConfigurationItemErrors refused = host.step();
        Assert.Equal("uix.invalidToken", refused["bonjourName"]);
        // After the wrong PIN the set has shown a PIN twice.
        Assert.Equal(2, host.printed.Count(line => line.StartsWith("PIN ")));

        host.set("bonjourName", host.tv.pin);
        Assert.Null(host.step());
        TvRig.waitFor(() => Equals(host.property(available), true), "the paired display");

        // The saved values carry the pairing, so the new driver opens a second session without
        // asking for a third PIN.
        var saved = host.driver.ConfigurationController.SavedValues();
        host.driver.Dispose();
        host.driver = host.create(saved);
        host.driver.isLicensed = true;
        Assert.Null(host.step());
        TvRig.waitFor(() => Equals(host.property(available), true), "the restored pairing");
        Assert.Equal(2, host.printed.Count(line => line.StartsWith("PIN ")));
        Assert.Equal(2, host.printed.Count(line => line.StartsWith("session ")));
      }
    }

    [Fact]
    public void unlicensedDriverRefusesCommands()
    {
      using (var host = new HostRig())
      {
        // A key that does not validate leaves isLicensed false and logs the expiry error, yet
        // configuration still succeeds and the connection is made.
        host.set(CPLLCSDKExtensionBase.AttrKeyLicense, "any key");
        Assert.Null(host.configure());
        Assert.Contains("Viera: license expired", host.errors);
        TvRig.waitFor(() => Equals(host.property(CPLLCSDKDeviceFlatPanelDisplay.ioPower), true), "the connection");

        Assert.False(host.driver.isLicensed);
        Assert.Equal(false, host.property(available));
        // RunAction still returns true, but the key is never sent, as the later check for the up
        // key shows.
        Assert.True(host.driver.RunAction("up", null));

        host.driver.isLicensed = true;
        host.driver.RunAction("down", null);
        TvRig.waitFor(() => host.printed.Contains("key NRC_CKEYCURSORDOWN-ONOFF"), "the key sent once licensed");
        Assert.DoesNotContain("key NRC_CKEYCURSORUP-ONOFF", host.printed);
      }
    }

    [Fact]
    public void hostDebugFlagSwitchesDriverLogging()
    {
      using (var host = new HostRig())
      {
        Assert.False(host.driver.isTesting);
        // The driver follows the host logger's flag in both directions, in its own isTesting and
        // in its settings' copy.
        host.resources.InitLogger.DebugEnabled = true;
        TvRig.waitFor(() => host.driver.isTesting && host.driver.Settings.isTesting, "debugging on");
        host.resources.InitLogger.DebugEnabled = false;
        TvRig.waitFor(() => !host.driver.isTesting, "debugging off");
      }
    }

    [Fact]
    public void configurationRangesChangesAndRestore()
    {
      using (var host = new HostRig())
      {
        host.set("TVPort", 80);
        // Port 80 is outside TVPort's range, so the test step reports cOutOfRange and the
        // configuration keeps 55010.
        Assert.Equal(CPLLCSDKConfiguration.cOutOfRange, host.apply(Apply.TestValuesForStep)["TVPort"]);
        Assert.Equal(55010, host.driver.Configuration.getLong("TVPort"));
        // Removed so the refused port does not reach the later apply steps.
        host.values.Remove("TVPort");

        host.set(PropertyKeys.Host, "tv.invalid");
        host.apply(Apply.TestValuesForStep);
        // Changed is true only on the step where the host differs from the last applied value, so
        // testing the same value again clears it.
        Assert.True(host.driver.Attributes[PropertyKeys.Host].Changed);
        host.apply(Apply.TestValuesForStep);
        Assert.False(host.driver.Attributes[PropertyKeys.Host].Changed);

        // A second driver that has had no restore step. Values applied to it start no connection
        // until RestoreValues is applied.
        var unrestored = new Extension(new Crestron.DeviceDrivers.SDK.DriverControllerCreationArgs("c2"), host.resources);
        host.set(PropertyKeys.Host, "127.0.0.1");
        host.set(PropertyKeys.Port, host.tvPort);
        host.set("TVPort", TvRig.freePort());
        host.apply(Apply.ApplyValuesForStep, unrestored);
        Assert.DoesNotContain(host.printed, line => line.StartsWith("subscribed"));
        host.apply(Apply.RestoreValues, unrestored);
        TvRig.waitFor(() => host.printed.Any(line => line.StartsWith("subscribed")), "the connection after restore");
        unrestored.Dispose();
      }
    }
  }
}
