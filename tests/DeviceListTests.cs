/*
 * The button lists, the shower, snow-melt and pool helpers, and the device models, through an
 * owner written as an SDK caller writes one.
 */
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;
using Xunit;

namespace Tests
{
  public class DeviceListTests
  {
    /// <summary>
    /// A minimal extension built the way an SDK caller builds one. Counting onUpdate calls lets the
    /// device-model test see that each Update reached the owner.
    /// </summary>
    class Owner : CPLLCSDKExtension
    {
      public int updates;

      public Owner()
        : base(new DriverControllerCreationArgs("owner"), new DriverImplementationResources(), new SOLNOTECBaseDevice(), new CPLLCSDKDeviceSettings { coverType = "cover" }, "Owner")
      {
      }

      public override void onUpdate()
      {
        updates++;
      }
    }

    /// <summary>
    /// Overrides newList to build plain button lists, so the tests can check that such a list
    /// tracks no current mode and publishes no Active flags.
    /// </summary>
    class PlainList : CPLLCSDKDeviceListInterlock
    {
      public PlainList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device) : base(owner, device, "plain", 2)
      {
      }

      protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
      {
        return new CPLLCSDKExtensionUIButtonList(getOwner(), getSettings().coverType, 100, item, number);
      }
    }

    /// <summary>
    /// Each call gives a fresh device with buttons A, B and C. Presses are appended to the caller's
    /// list, so a test can see which button names reached the device.
    /// </summary>
    static SOLNOTECListButtonsDevice buttons(List<string> pressed)
    {
      return new SOLNOTECListButtonsDevice { Name = "Modes", buttons = new List<string> { "A", "B", "C" }, onButtonPressed = pressed.Add };
    }

    static CPLLCSDKExtensionUIButton button(Owner owner, string name)
    {
      return new CPLLCSDKExtensionUIButton(owner, name, 0);
    }

    [Fact]
    public void interlockedListKeepsOneButtonActive()
    {
      using (var owner = new Owner())
      {
        var pressed = new List<string>();
        // Property and action keys are the prefix plus the button index, so button B is mode1 and
        // its flag is mode1Active.
        var list = new CPLLCSDKDeviceListInterlock(owner, buttons(pressed), "mode", 3);

        list.setMode("B");
        Assert.Equal("B", list.Current);
        // setMode alone publishes the flags, and only index 1 is true.
        Assert.Equal(new object[] { false, true, false }, new[] { "mode0Active", "mode1Active", "mode2Active" }.Select(k => owner.GetPropertyValues()[k]));

        // Running action mode2 presses C: Current follows, B's flag drops and the device sees C.
        // The earlier setMode call never reached onButtonPressed, since pressed holds only C.
        owner.RunAction("mode2", null);
        Assert.Equal("C", list.Current);
        Assert.Equal(false, owner.GetPropertyValues()["mode1Active"]);
        Assert.Equal(new[] { "C" }, pressed);
      }
    }

    [Fact]
    public void interlockRulesForUnknownModesAndOtherLists()
    {
      using (var owner = new Owner())
      {
        var pressed = new List<string>();
        var list = new CPLLCSDKDeviceListInterlock(owner, buttons(pressed), "mode", 3);
        list.setMode("A");
        // A name that is not among the buttons leaves the current mode as it was rather than
        // clearing it.
        list.setMode("Z");
        Assert.Equal("A", list.Current);

        var plain = new PlainList(owner, buttons(pressed));
        plain.setMode("A");
        Assert.Equal(string.Empty, plain.Current);
        Assert.DoesNotContain("plain0Active", owner.GetPropertyValues().Keys);
        // Actions on the plain list still reach the device, so plain1 presses B.
        owner.RunAction("plain1", null);
        Assert.Equal(new[] { "B" }, pressed);
      }
    }

    [Fact]
    public void showerGivesPrimarySecondaryThenOthers()
    {
      using (var owner = new Owner())
      {
        var primary = button(owner, "p");
        var secondary = button(owner, "s");
        var others = new[] { button(owner, "x"), button(owner, "y") };

        // Order is primary, then secondary, then the others in their given order. Without others
        // only the two remain.
        Assert.Equal(new[] { primary, secondary }.Concat(others), new CPLLCSDKDeviceShower(primary, secondary, others).GetExtensions());
        Assert.Equal(new[] { primary, secondary }, new CPLLCSDKDeviceShower(primary, secondary).GetExtensions());
      }
    }

    [Fact]
    public void snowMeltGivesExactlyItsTwoButtons()
    {
      using (var owner = new Owner())
      {
        var primary = button(owner, "p");
        var secondary = button(owner, "s");

        Assert.Equal(new[] { primary, secondary }, new CPLLCSDKDeviceSnowMelt(primary, secondary).GetExtensions());
      }
    }

    [Fact]
    public void poolPairsDevicesWithTheirSettableValues()
    {
      var a = new SOLNOTECPoolPartValue { name = "A", canSet = true };
      var b = new SOLNOTECPoolPartValue { name = "B", canSet = false };
      var c = new SOLNOTECPoolPartValue { name = "C", canSet = true };
      var pump = new SOLNOTECBaseDevice { Name = "pump" };
      // The null entry and b, whose canSet is false, are both dropped. The light has no pool part
      // and the empty part has no values, so neither adds a pair.
      pump.Capabilities.poolPart = new SOLNOTECPoolPart { values = new List<SOLNOTECPoolPartValue> { a, null, b } };
      var heater = new SOLNOTECBaseDevice { Name = "heater" };
      heater.Capabilities.poolPart = new SOLNOTECPoolPart { values = new List<SOLNOTECPoolPartValue> { c, a } };
      var light = new SOLNOTECBaseDevice { Name = "light" };
      var empty = new SOLNOTECBaseDevice { Name = "empty" };
      empty.Capabilities.poolPart = new SOLNOTECPoolPart();

      var pool = new CPLLCSDKDevicePool(new[] { pump, light, empty, heater });

      // Pairs follow device order, then each device's value order. Value a appears once for each
      // device that lists it.
      Assert.Equal(new[] { "pump:A", "heater:C", "heater:A" }, pool.GetSettableValues().Select(p => p.Key.Name + ":" + p.Value.name));
    }

    [Fact]
    public void deviceModelsPublishThroughTheirOwner()
    {
      using (var owner = new Owner())
      {
        // Each model's Update must call the owner's onUpdate once, giving three in all.
        new CPLLCSDKDevicePoolController(owner, new SOLNOTECPoolControllerDevice()).Update();
        new CPLLCSDKDevicePowerController(owner, new SOLNOTECPowerControllerDevice()).Update();
        new CPLLCSDKDeviceSchedulingService(owner, new SOLNOTECSchedulingServiceDevice()).Update();

        Assert.Equal(3, owner.updates);
      }
    }
  }
}
