/*
 * Presents a flat-panel display to the host. Link turns each capability callback of the display
 * into an action the host can run by name, refused while the owner is unlicensed or the display
 * unavailable. A key action takes Pulse, High or Low as its value (Pulse when none), volumeSet a
 * level in the display's range, number a digit and route a source node. Update publishes
 * availability (only while licensed), power, volume, mute, the active source and the routable
 * sources (each source id with its node name, in the display's order) as properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.SDK;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.EntityModel.AV
{
  /// <summary>
  /// Wraps one display for its owner: the constructor creates the six status properties and
  /// registers them in owner.Properties, Link then registers actions against the display's
  /// capabilities and publishes a first snapshot, and Update or licenseStateChanged refresh the
  /// properties later. Each action reads the capability objects when it runs, so a callback the
  /// display assigns later is still reached through a bound action. The names of all registered
  /// actions are kept so that Dispose can remove them from the owner's entity.
  /// </summary>
  public class CPLLCSDKDeviceFlatPanelDisplay : ICPLLCDevice, IDisposable
  {
    public const string ioPower = "displayPower";
    public const string ioVolume = "displayVolume";
    public const string ioMute = "displayMute";
    public const string ioSource = "displaySource";
    public const string ioSources = "displaySources";

    readonly ICPLLCOwner owner;
    readonly SOLNOTECFlatPanelDisplayDevice display;
    /// <summary>
    /// Every name passed to bind, in binding order; Dispose removes each of them through
    /// SOLNOTECAction.Remove.
    /// </summary>
    readonly List<string> actions = new List<string>();
    readonly SOLNOTECProperty<bool> available;
    readonly SOLNOTECProperty<bool> power;
    readonly SOLNOTECProperty<double> volume;
    readonly SOLNOTECProperty<bool> mute;
    readonly SOLNOTECProperty<string> source;
    readonly SOLNOTECProperty<string> sources;

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public CPLLCSDKDeviceFlatPanelDisplay(ICPLLCOwner owner, SOLNOTECFlatPanelDisplayDevice display)
    {
      this.owner = owner;
      this.display = display;
      available = property<bool>(SOLNOTECStatic.ioDeviceAvailable);
      power = property<bool>(ioPower);
      volume = property<double>(ioVolume);
      mute = property<bool>(ioMute);
      source = property<string>(ioSource);
      sources = property<string>(ioSources);
    }

    SOLNOTECProperty<T> property<T>(string key)
    {
      var p = new SOLNOTECProperty<T>(owner, key);
      // The indexer replaces any property already stored under the same key, so the owner keeps
      // only the newest object for that key.
      owner.Properties[key] = p;
      return p;
    }

    public void Link()
    {
      onConsole?.Invoke($"CPLLCSDKDeviceFlatPanelDisplay.Link() {display.Name}");

      SOLNOTECCapabilities c = display.Capabilities;
      // Power and route actions are registered whatever the display offers; only the audio-level,
      // keypad and key actions depend on the capabilities being present.
      bind("powerOn", value => c.devicePower.onOn?.Invoke());
      bind("powerOff", value => c.devicePower.onOff?.Invoke());
      bind("powerToggle", value => c.devicePower.onToggle?.Invoke());
      bind("route", value => route(value.ToString()));
      if (c.audioLevel != null)
      {
        // The value is parsed with the invariant culture, so "0.5" is read as a half; text that
        // does not parse throws, and bind passes the exception to onException.
        bind("volumeSet", value => c.audioLevel.onSetRelative?.Invoke(double.Parse(value.ToString(), CultureInfo.InvariantCulture)));
        bind("mute", value => c.audioLevel.onMute?.Invoke());
        bind("unmute", value => c.audioLevel.onUnmute?.Invoke());
        bind("muteToggle", value => c.audioLevel.onToggleMute?.Invoke());
      }
      if (c.numericKeypad?.onNumber != null)
        bind("number", value => c.numericKeypad.onNumber(long.Parse(value.ToString(), CultureInfo.InvariantCulture), SOLNOTECCommandFunction.Pulse));

      // A key whose capability group or callback is null maps to null here and is skipped by the
      // filter below, so no action is registered for it.
      var keys = new Dictionary<string, Action<SOLNOTECCommandFunction>>
      {
        { "volumeUp", c.audioLevel?.onRaise }, { "volumeDown", c.audioLevel?.onLower },
        { "up", c.menuButton?.onUp }, { "down", c.menuButton?.onDown }, { "left", c.menuButton?.onLeft },
        { "right", c.menuButton?.onRight }, { "select", c.menuButton?.onSelect }, { "back", c.menuButton?.onBack },
        { "home", c.menuButton?.onHome }, { "menu", c.menuButton?.onMenu }, { "exit", c.menuButton?.onExit },
        { "info", c.menuButton?.onInfo }, { "options", c.menuButton?.onOptions }, { "enter", c.numericKeypad?.onEnter },
        { "channelUp", c.mediaChannel?.onUp }, { "channelDown", c.mediaChannel?.onDown }, { "channelLast", c.mediaChannel?.onLast },
        { "guide", c.mediaMenuButton?.onGuide }, { "subtitle", c.mediaMenuButton?.onSubtitle },
        { "red", c.mediaMenuButton?.onColorButtonRed }, { "green", c.mediaMenuButton?.onColorButtonGreen },
        { "yellow", c.mediaMenuButton?.onColorButtonYellow }, { "blue", c.mediaMenuButton?.onColorButtonBlue },
        { "play", c.mediaPlayback?.onPlay }, { "pause", c.mediaPlayback?.onPause }, { "stop", c.mediaPlayback?.onStop },
        { "next", c.mediaPlayback?.onNext }, { "previous", c.mediaPlayback?.onPrevious },
        { "forwardSkip", c.mediaPlayback?.onForwardSkip }, { "reverseSkip", c.mediaPlayback?.onReverseSkip },
        { "forwardScan", c.mediaPlayback?.onForwardScan }, { "reverseScan", c.mediaPlayback?.onReverseScan },
        { "record", c.mediaPlayback?.onRecord },
      };
      foreach (KeyValuePair<string, Action<SOLNOTECCommandFunction>> key in keys.Where(k => k.Value != null))
        bind(key.Key, value => key.Value(function(value)));

      Update();
    }

    static SOLNOTECCommandFunction function(DriverEntityValue? value)
    {
      SOLNOTECCommandFunction f;
      // The match ignores case, so "high" gives High; a null value or unknown text falls back to
      // Pulse.
      return Enum.TryParse(value?.ToString(), true, out f) ? f : SOLNOTECCommandFunction.Pulse;
    }

    /// <summary>
    /// Asks every node that can take the source to take it, for video and for audio as it can.
    /// </summary>
    void route(string node)
    {
      SOLNOTECMediaDevice media = display.Capabilities.mediaDevice;
      // For example, node "hdmi1" listed only as a video source of output "out1" yields out1 →
      // Video "hdmi1", Audio ""; outputs listing the node as neither are left out, and no
      // available routes means an empty dictionary is passed.
      media.onRoute?.Invoke((media.availableRoutes ?? new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>())
        .Where(r => r.Value.VideoSources.Contains(node) || r.Value.AudioSources.Contains(node))
        .ToDictionary(r => r.Key, r => new SOLNOTECMediaDeviceActiveRoute
        {
          Video = r.Value.VideoSources.Contains(node) ? node : string.Empty,
          Audio = r.Value.AudioSources.Contains(node) ? node : string.Empty
        }));
    }

    void bind(string name, Action<DriverEntityValue?> run)
    {
      actions.Add(name);
      SOLNOTECAction.Add(owner, name, $"{display.Name} {name}").onExecuted += (action, value) =>
      {
        // The licence and availability are checked on every run rather than at bind time, so an
        // action bound while available is refused later once either turns false.
        if (!owner.isLicensed || !display.isAvailable)
        {
          onConsole?.Invoke($"{action} refused: licensed {owner.isLicensed} available {display.isAvailable}");
          return;
        }
        try
        {
          run(value);
        }
        catch (Exception e)
        {
          onException?.Invoke($"CPLLCSDKDeviceFlatPanelDisplay {action}", e);
        }
      };
    }

    public void Update()
    {
      SOLNOTECCapabilities c = display.Capabilities;
      // All six property changes are made inside one batch from the owner's change tracker.
      using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
      {
        available.Value = owner.isLicensed && display.isAvailable;
        power.Value = c.devicePower.state == SOLNOTECDevicePowerState.On;
        volume.Value = c.audioLevel?.relative ?? 0;
        mute.Value = c.audioLevel?.isMuted ?? false;
        // Takes the video of the first active route that has one; with no active routes or no
        // video, the source is empty text.
        source.Value = c.mediaDevice.activeRoutes?.Values.Select(r => r.Video).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;
        // For example, routes with video ["hdmi1"] and audio ["hdmi1", "arc"] give "hdmi1=<name>,
        // arc=<name>", each name read from nodes; Distinct keeps each id once.
        sources.Value = string.Join(", ", (c.mediaDevice.availableRoutes?.Values ?? Enumerable.Empty<SOLNOTECMediaDeviceAvailableRoute>())
          .SelectMany(r => r.VideoSources.Concat(r.AudioSources)).Distinct().Select(id => $"{id}={c.mediaDevice.nodes[id].Name}"));
      }
    }

    public void licenseStateChanged(bool state)
    {
      onConsole?.Invoke($"CPLLCSDKDeviceFlatPanelDisplay.licenseStateChanged({state})");
      // Only availability is recomputed here; power, volume, mute and source keep their values
      // until the next Update.
      available.Value = state && display.isAvailable;
    }

    public void Dispose()
    {
      foreach (string name in actions)
        SOLNOTECAction.Remove(owner, name);
    }
  }
}
