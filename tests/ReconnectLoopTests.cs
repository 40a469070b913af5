/*
 * CPLLCSDKExtension's reconnect loop, through a driver written as an SDK caller writes one: a failed
 * connection marks the host uix.linkAgain and calls linkAgain, a good one calls linkDone.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Host;
using Xunit;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
  /// <summary>
  /// Each test builds its own Probe and disposes it, so no link state or pending retry is shared
  /// between tests.
  /// </summary>
  public class ReconnectLoopTests
  {
    /// <summary>
    /// A minimal driver whose configuration step tries to link. The reachable flag decides the
    /// outcome, and links counts every attempt, including the retries that linkAgain sets up.
    /// </summary>
    class Probe : CPLLCSDKExtension
    {
      /// <summary>
      /// The test thread sets this while a retry started by linkAgain may read it on another
      /// thread, which is why it is volatile.
      /// </summary>
      public volatile bool reachable;
      public int links;

      public Probe()
        : base(new DriverControllerCreationArgs("probe"), new DriverImplementationResources(), new SOLNOTECBaseDevice(),
               new CPLLCSDKDeviceSettings { isTcp = true, defHost = "panel.invalid", defPort = 23 }, "Probe")
      {
        beginExtension(false, true);
        standardPromptsExtension();
        endExtension(ApplyConfigurationItems);
      }

      protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, System.Collections.Generic.IDictionary<string, DriverEntityValue?> values)
      {
        // The base handling runs first, so the host error written below is the last value stored
        // under that key.
        base.ApplyConfigurationItems(action, stepId, values);
        if (!link())
          eDict[PropertyKeys.Host] = "uix.linkAgain";
        return handleApplyConfigurationItemsReturn();
      }

      bool link()
      {
        // Counted before the check, so a retry that succeeds still counts. This is how the second
        // test sees 1, then 2, then 3 attempts.
        links++;
        if (reachable)
          linkDone();
        else
          linkAgain(() => link());
        return reachable;
      }

      public ConfigurationItemErrors apply(Apply action)
      {
        // Drives the configuration controller the way the host does, with step "Main" and no
        // values. A null result means no errors were reported.
        return ConfigurationController.ApplyConfigurationItemValues(action, "Main", new System.Collections.Generic.Dictionary<string, DriverEntityValue?>());
      }
    }

    [Fact]
    public void validationOnlyPassDropsLinkAgainErrors()
    {
      using (var probe = new Probe())
      {
        // Before any apply step, a test-only pass reports nothing, even though the link fails.
        Assert.Null(probe.apply(Apply.TestValuesForStep));
        Assert.Equal("uix.linkAgain", probe.apply(Apply.ApplyValuesForStep)[PropertyKeys.Host]);
        // Once an apply step has failed to link, a later test pass reports the host error as well.
        Assert.Equal("uix.linkAgain", probe.apply(Apply.TestValuesForStep)[PropertyKeys.Host]);
      }
    }

    [Fact]
    public void failedLinkIsRetriedUntilItIsDone()
    {
      using (var probe = new Probe())
      {
        probe.apply(Apply.ApplyValuesForStep);
        // Only the direct call has run so far; the retry has not fired yet.
        Assert.Equal(1, probe.links);

        probe.reachable = true;
        // The 75-second deadline leaves margin over the retry the message expects about a minute
        // later.
        TvRig.waitFor(() => probe.links == 2, "the retry a minute later", 75);
        Assert.Null(probe.apply(Apply.TestValuesForStep));
        // The test pass makes a third attempt. It succeeds because reachable is now true, so no
        // errors come back.
        Assert.Equal(3, probe.links);
      }
    }
  }
}
