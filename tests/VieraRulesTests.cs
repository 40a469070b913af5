/*
 * The rules the TV jobs rest on: key names, reply parsing, the set's app list, an app entry's
 * launch id and the subscription renewal time.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace Tests
{
  public class VieraRulesTests
  {
    [Fact]
    public void keyNamesGetPrefixAndSuffixOnce()
    {
      // The name is trimmed and upper-cased, and the NRC_ prefix and -ONOFF suffix are added only
      // where missing. " power " becomes "NRC_POWER-ONOFF".
      Assert.Equal("NRC_POWER-ONOFF", SOLNOTECViera.keyName(" power "));
      Assert.Equal("NRC_POWER-ONOFF", SOLNOTECViera.keyName("NRC_POWER-ONOFF"));
      // The prefix check ignores case, so "nrc_mute" gets no second prefix.
      Assert.Equal("NRC_MUTE-ONOFF", SOLNOTECViera.keyName("nrc_mute"));
      // Null is treated as empty, leaving just the prefix and suffix.
      Assert.Equal("NRC_-ONOFF", SOLNOTECViera.keyName(null));
    }

    [Fact]
    public void replyValueIsFirstElementByLocalName()
    {
      // The reply holds two CurrentVolume elements and an escaped app list, inside
      // namespace-prefixed elements.
      string reply = "<s:Envelope xmlns:s=\"urn:s\"><s:Body><u:R xmlns:u=\"urn:u\"><CurrentVolume> 12 </CurrentVolume>"
                     + "<CurrentVolume>99</CurrentVolume><X_AppList>a&lt;b</X_AppList></u:R></s:Body></s:Envelope>";

      // The first match wins and is trimmed, so 99 is ignored.
      Assert.Equal("12", SOLNOTECViera.value(reply, "CurrentVolume"));
      // The entity is decoded in the returned text.
      Assert.Equal("a<b", SOLNOTECViera.value(reply, "X_AppList"));
      Assert.Equal(string.Empty, SOLNOTECViera.value(reply, "CurrentMute"));
      // Unparsable or null input gives an empty string rather than an error.
      Assert.Equal(string.Empty, SOLNOTECViera.value("<broken", "CurrentVolume"));
      Assert.Equal(string.Empty, SOLNOTECViera.value(null, "CurrentVolume"));
    }

    [Fact]
    public void appListFirstNameWinsWithUpperCaseIds()
    {
      // "Netflix" and "NETFLIX" differ only in case, so only the first entry should survive.
      var apps = new Dictionary<string, string> { { "Netflix", "0a1b" }, { "NETFLIX", "ffff" }, { "My TV", "0387878700000014" } };
      using (var rig = new TvRig(apps: apps))
      {
        rig.link();
        Dictionary<string, string> found = rig.viera.getApps();

        Assert.Equal(2, found.Count);
        // The id comes back upper-cased ("0a1b" becomes "0A1B"), and the lowercase lookup works,
        // so the keys ignore case.
        Assert.Equal("0A1B", found["netflix"]);
        Assert.Equal("0387878700000014", found["My TV"]);
      }
    }

    [Fact]
    public void appEntryIdIsExplicitThenKnownElseEmpty()
    {
      // An entry is the name, then "=", then an id, with spaces trimmed from each part.
      Assert.Equal("YouTube", VieraDisplay.appName(" YouTube = 0387878700000014"));
      Assert.Equal("0387878700000014", VieraDisplay.appFor(" YouTube = 0387878700000014"));
      // Without an explicit id, the name is looked up in knownApps, and "web-browser" matches "Web
      // Browser". An unknown name gives an empty id.
      Assert.Equal(VieraDisplay.knownApps["Web Browser"], VieraDisplay.appFor("web-browser"));
      Assert.Equal(string.Empty, VieraDisplay.appFor("Prime Video"));
    }

    [Fact]
    public void takenEventPortIsReportedAndAudioIsPolledInstead()
    {
      using (var rig = new TvRig())
      {
        var errors = new List<string>();
        rig.viera.onError = errors.Add;
        // Holds the event port before Link, so the driver cannot listen on it.
        var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, TvRig.freePort());
        taken.Start();
        int port = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;

        rig.viera.Link("127.0.0.1", rig.tvPort, null, null, port);
        taken.Stop();

        // The blocked port is reported once through onError, with the port in the text.
        Assert.Equal(new[] { $"TCP port {port} blocked by existing listener" }, errors);
        Assert.False(rig.viera.isListening);
        Assert.DoesNotContain(rig.printed, line => line.StartsWith("subscribed "));
        // No subscription is made, yet a retry is still scheduled at 225 seconds.
        Assert.Equal("SOLNOTECViera._retryIn(225)", rig.console.Last(line => line.StartsWith("SOLNOTECViera._retryIn(")));
      }
    }

    [Fact]
    public void subscriptionsAreRenewedAtThreeQuartersOfTheirTime()
    {
      using (var rig = new TvRig())
      {
        rig.link();

        // Two subscriptions are made, and the set's console line shows the nrc/event_0 one granted
        // for 300 seconds.
        Assert.Equal(2, rig.printed.Count(line => line.StartsWith("subscribed ")));
        Assert.Contains(rig.console, line => line.Contains("nrc/event_0) succeeded") && line.EndsWith("expires in 300 seconds"));
        // The renewal is due at three quarters of 300 seconds: 300 × 3 / 4 = 225.
        Assert.Equal("SOLNOTECViera._retryIn(225)", rig.console.Last(line => line.StartsWith("SOLNOTECViera._retryIn(")));
      }
    }
  }
}
