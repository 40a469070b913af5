/*
 * Plays the host for the driver's extension, as the host stand-in does: creation args and
 * resources, the restore step, configuration steps, actions and the host's view of properties and
 * errors; with a TV stand-in on a free port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Panasonic.Viera;
using TvStandIn;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Tests
{
  public sealed class HostRig : IDisposable
  {
    public readonly int tvPort = TvRig.freePort();
    public readonly ConcurrentQueue<string> printed = new ConcurrentQueue<string>();
    public readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
    public readonly DriverImplementationResources resources = new DriverImplementationResources();
    public readonly Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
    public readonly Television tv;
    public Extension driver;

    public HostRig(bool encrypted = false, IDictionary<string, string> apps = null)
    {
      tv = new Television(tvPort, encrypted, apps, printed.Enqueue);
      tv.Start();
      driver = create(null);
    }

    /// <summary>
    /// A new driver, restored with the values and the saved values of an earlier one.
    /// </summary>
    public Extension create(Dictionary<string, DriverEntityValue?> saved)
    {
      var extension = new Extension(new DriverControllerCreationArgs("controller-1"), resources);
      extension.ErrorLogged += errors.Enqueue;
      apply(Apply.RestoreValues, extension, values.Concat(saved ?? new Dictionary<string, DriverEntityValue?>()));
      return extension;
    }

    public ConfigurationItemErrors apply(Apply action, Extension extension = null, IEnumerable<KeyValuePair<string, DriverEntityValue?>> with = null)
    {
      return (extension ?? driver).ConfigurationController.ApplyConfigurationItemValues(action, "Main", (with ?? values).ToDictionary(v => v.Key, v => v.Value));
    }

    public void set(string key, object value)
    {
      values[key] = new DriverEntityValue(value);
    }

    /// <summary>
    /// Host, port and TV port, then a test step and the apply step; returns the apply step's errors.
    /// </summary>
    public ConfigurationItemErrors configure()
    {
      set(PropertyKeys.Host, "127.0.0.1");
      set(PropertyKeys.Port, tvPort);
      set("TVPort", TvRig.freePort());
      return step();
    }

    public ConfigurationItemErrors step()
    {
      ConfigurationItemErrors tested = apply(Apply.TestValuesForStep);
      return tested ?? apply(Apply.ApplyValuesForStep);
    }

    public object property(string key)
    {
      object value;
      return driver.GetPropertyValues().TryGetValue(key, out value) ? value : null;
    }

    public void Dispose()
    {
      driver.Dispose();
      tv.Dispose();
    }
  }
}
