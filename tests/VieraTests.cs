/*
 * The TV jobs as the host drives them: through the capability callbacks that VieraDisplay's own
 * constructor wires to SOLNOTECViera, against the TV stand-in.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
  public class VieraTests
  {
    /// <summary>
    /// The lines the set prints when these keys arrive. Tests count or wait for them.
    /// </summary>
    const string powerKey = "key NRC_CKEYPOWER-ONOFF";
    const string upKey = "key NRC_CKEYCURSORUP-ONOFF";

    /// <summary>
    /// Pairs with the PIN the stand-in shows, after a wrong PIN is refused; returns the saved ID and key.
    /// </summary>
    static KeyValuePair<string, string> pair(TvRig rig)
    {
      var saved = new KeyValuePair<string, string>();
      // Captures the app ID and key that pairing hands back, so a later link can reuse them.
      rig.viera.onPaired = (appId, key) => saved = new KeyValuePair<string, string>(appId, key);

      Assert.True(rig.viera.requestPin("Enter it"));
      // Builds a PIN one above the real one, wrapped at four digits: "0412" becomes "0413" and
      // "9999" becomes "0000".
      string wrong = ((int.Parse(rig.tv.pin) + 1) % 10000).ToString("d4");
      Assert.False(rig.viera.authorizePin(wrong));
      // A refused PIN also closes the PIN display, so a new request is needed before the right
      // PIN.
      Assert.False(rig.viera.isPinShown);
      Assert.True(rig.saw("refused X_RequestCloseDisplayPinCode: 600 Invalid PIN"));

      Assert.True(rig.viera.requestPin("Enter it"));
      Assert.True(rig.viera.authorizePin(rig.tv.pin));
      return saved;
    }

    [Fact]
    public void connectsToPlainSet()
    {
      using (var rig = new TvRig())
      {
        SOLNOTECBaseDevice added = null;
        rig.viera.onAdd = device => added = device;
        rig.link();

        // onAdd receives the display object itself.
        Assert.Same(rig.display, added);
        Assert.False(rig.viera.isEncrypted);
        Assert.True(rig.display.isAvailable);
        Assert.Equal(SOLNOTECDevicePowerState.On, rig.display.power.state);
        // Relative volume is the set's volume over 100: a volume of 20 reads as 0.2, and 0.37 sets
        // 37 below.
        Assert.Equal(0.2, rig.display.audio.relative, 3);
      }
    }

    [Fact]
    public void pairsWithEncryptedSetByPin()
    {
      using (var rig = new TvRig(encrypted: true))
      {
        int notPaired = 0;
        rig.viera.onNotPaired = () => notPaired++;
        rig.link();
        Assert.True(rig.viera.isEncrypted);
        Assert.False(rig.display.isAvailable);
        // Linking to an encrypted set with no saved key leaves the display unavailable and calls
        // onNotPaired exactly once.
        Assert.Equal(1, notPaired);

        KeyValuePair<string, string> saved = pair(rig);

        // The app ID handed to onPaired is not empty.
        Assert.NotEmpty(saved.Key);
        Assert.True(rig.viera.isPaired);
        Assert.True(rig.display.isAvailable);
      }
    }

    [Fact]
    public void connectsToEncryptedSetWithSavedKey()
    {
      using (var rig = new TvRig(encrypted: true))
      {
        rig.link();
        KeyValuePair<string, string> saved = pair(rig);

        using (var next = new SOLNOTECViera())
        {
          // A fresh connection with the saved ID and key is paired at once, with no PIN.
          next.Link("127.0.0.1", rig.tvPort, saved.Key, saved.Value, TvRig.freePort());
          Assert.True(next.isPaired);
          Assert.True(next.display.isAvailable);

          next.display.menu.onUp(SOLNOTECCommandFunction.Pulse);
          // The key sent over the encrypted link reaches the set and shows up as the plain key
          // line.
          TvRig.waitFor(() => rig.saw(upKey), "an encrypted key");
        }
      }
    }

    [Fact]
    public void powerKeysFollowTheRequestedState()
    {
      using (var rig = new TvRig())
      {
        rig.link();
        rig.display.power.onOff();
        Assert.Equal(SOLNOTECDevicePowerState.Off, rig.display.power.state);
        // Already Off, so this call adds no power key. Off, On and Toggle give the three counted
        // below.
        rig.display.power.onOff();
        rig.display.power.onOn();
        Assert.Equal(SOLNOTECDevicePowerState.On, rig.display.power.state);
        rig.display.power.onToggle();
        rig.display.menu.onUp(SOLNOTECCommandFunction.Pulse);

        // The up key is sent last, and the test waits for it before counting the power keys.
        TvRig.waitFor(() => rig.saw(upKey), "the keys");
        Assert.Equal(3, rig.count(powerKey));
      }
    }

    [Fact]
    public void volumeSetHeldRaiseLowerAndMute()
    {
      using (var rig = new TvRig())
      {
        rig.link();
        SOLNOTECAudioLevel audio = rig.display.audio;

        audio.onSetRelative(0.37);
        TvRig.waitFor(() => rig.tv.volume == 37, "volume 37");

        audio.onRaise(SOLNOTECCommandFunction.High);
        // A held raise repeats the key at least three times.
        TvRig.waitFor(() => rig.count("key NRC_CKEYVOLUP-ONOFF") >= 3, "the held key to repeat");
        audio.onRaise(SOLNOTECCommandFunction.Low);
        int held = rig.count("key NRC_CKEYVOLUP-ONOFF");
        audio.onLower(SOLNOTECCommandFunction.Pulse);
        TvRig.waitFor(() => rig.saw("key NRC_CKEYVOLDOWN-ONOFF"), "volume down");
        // After the hold is released, at most one more volume-up may still arrive.
        Assert.InRange(rig.count("key NRC_CKEYVOLUP-ONOFF"), held, held + 1);

        audio.onMute();
        TvRig.waitFor(() => rig.tv.mute, "mute");
        audio.onUnmute();
        TvRig.waitFor(() => !rig.tv.mute, "unmute");
        audio.onToggleMute();
        TvRig.waitFor(() => rig.saw("key NRC_CKEYMUTE-ONOFF"), "the mute key");
      }
    }

    [Fact]
    public void digitKeysOnlyZeroToNine()
    {
      using (var rig = new TvRig())
      {
        rig.link();
        // 12 is outside 0 to 9 and must send nothing. DIGIT1 would also match a DIGIT12 line.
        rig.display.keypad.onNumber(12, SOLNOTECCommandFunction.Pulse);
        rig.display.keypad.onNumber(7, SOLNOTECCommandFunction.Pulse);

        TvRig.waitFor(() => rig.saw("key NRC_CKEYDIGIT7-ONOFF"), "digit 7");
        Assert.DoesNotContain(rig.printed, line => line.Contains("DIGIT1"));
      }
    }

    [Fact]
    public void eventsChangeVolumeMuteAndPower()
    {
      using (var rig = new TvRig())
      {
        int updates = 0;
        rig.viera.onUpdate = device => updates++;
        rig.link();

        // Changes made on the set side reach the display only through its events.
        rig.tv.setVolume(45);
        TvRig.waitFor(() => System.Math.Abs(rig.display.audio.relative - 0.45) < 0.001, "volume 45 reported");
        rig.tv.setMute(true);
        TvRig.waitFor(() => rig.display.audio.isMuted, "mute reported");
        rig.tv.command("standby");
        TvRig.waitFor(() => rig.display.power.state == SOLNOTECDevicePowerState.Off, "standby reported");
        rig.tv.command("power_on");
        TvRig.waitFor(() => rig.display.power.state == SOLNOTECDevicePowerState.On, "power on reported");
        // Each of the four changes should have produced at least one update.
        Assert.True(updates >= 4);
      }
    }

    [Fact]
    public void setGoingAwayAndComingBack()
    {
      using (var rig = new TvRig())
      {
        rig.link();
        rig.tv.Dispose();

        // With the set gone, the next key is what makes the driver notice that it is unreachable.
        rig.display.menu.onUp(SOLNOTECCommandFunction.Pulse);
        TvRig.waitFor(() => !rig.viera.isReachable, "the set to be unreachable");
        Assert.False(rig.display.isAvailable);
        // An unreachable set is shown as unavailable and powered off.
        Assert.Equal(SOLNOTECDevicePowerState.Off, rig.display.power.state);

        // Restarts on the same port. The next key reconnects, and the display becomes available
        // again.
        rig.startTv();
        rig.display.menu.onUp(SOLNOTECCommandFunction.Pulse);
        TvRig.waitFor(() => rig.display.isAvailable, "the set to come back");
        Assert.True(rig.viera.isReachable);
      }
    }
  }
}
