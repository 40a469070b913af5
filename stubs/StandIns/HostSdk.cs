/*
 * Stand-in for the home-automation host's driver SDK, which no registry serves and which is not
 * rebuilt: plain types that let a driver run. The host creates a driver with creation args and
 * resources, applies configuration values step by step through the driver's configuration
 * controller, runs the driver's actions by name, reads its properties and sees its events, errors
 * and definition changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
  /// <summary>
  /// Configuration item key to the error shown on it.
  /// </summary>
  public class ConfigurationItemErrors : Dictionary<string, string>
  {
    public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors)
    {
    }
  }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
  public readonly struct DriverEntityValue
  {
    public DriverEntityValue(object value)
    {
      Value = value;
    }

    public object Value { get; }

    public override string ToString()
    {
      return Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
  }
}

namespace Crestron.DeviceDrivers.SDK
{
  /// <summary>
  /// A field of the driver's configuration, as the host shows it to the user.
  /// </summary>
  public class ConfigurationItem
  {
    public string Key { get; set; }
    public string Label { get; set; }
    public string Description { get; set; }
    public DriverEntityValue? Default { get; set; }
    public DriverEntityValue? Value { get; set; }
    public long? Min { get; set; }
    public long? Max { get; set; }
    public bool Required { get; set; }
    public bool Secret { get; set; }
  }

  public class DriverDefinition
  {
    public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
  }

  public class DriverControllerCreationArgs
  {
    public DriverControllerCreationArgs(string controllerId)
    {
      ControllerId = controllerId;
    }

    public string ControllerId { get; }
    public DriverDefinition Definition { get; } = new DriverDefinition();
  }

  public class DriverLogger
  {
    /// <summary>
    /// The host's debug flag for the driver.
    /// </summary>
    public bool DebugEnabled { get; set; }
  }

  public class DriverImplementationResources
  {
    public DriverLogger InitLogger { get; } = new DriverLogger();
  }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
  /// <summary>
  /// The host applies configuration through this: a test step, the apply step, and a restore step
  /// with the values it kept. Values the driver saves are kept here and come back on restore.
  /// </summary>
  public abstract class DataDrivenConfigurationController
  {
    public enum ApplyConfigurationAction
    {
      TestValuesForStep,
      ApplyValuesForStep,
      RestoreValues
    }

    readonly Dictionary<string, DriverEntityValue?> saved = new Dictionary<string, DriverEntityValue?>();

    public void SaveValue(string key, DriverEntityValue? value)
    {
      lock (saved)
        saved[key] = value;
    }

    public Dictionary<string, DriverEntityValue?> SavedValues()
    {
      lock (saved)
        return new Dictionary<string, DriverEntityValue?>(saved);
    }

    public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
  }

  public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
  {
    public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

    readonly ApplyConfigurationItemValuesFunc func;

    public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc func)
    {
      this.func = func;
    }

    public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      return func(action, stepId, values);
    }
  }

  /// <summary>
  /// Property changes made inside a batch reach the host together when the batch ends.
  /// </summary>
  public class PropertyChangeTracker
  {
    readonly Action<List<string>> publish;
    readonly List<string> pending = new List<string>();
    int depth;

    public PropertyChangeTracker(Action<List<string>> publish)
    {
      this.publish = publish;
    }

    public IDisposable StartBatchedUpdate()
    {
      lock (pending)
        depth++;
      return new Batch(this);
    }

    internal void changed(string key)
    {
      lock (pending)
      {
        if (!pending.Contains(key))
          pending.Add(key);
        if (depth > 0)
          return;
      }
      flush();
    }

    void flush()
    {
      List<string> keys;
      lock (pending)
      {
        if (depth > 0 || pending.Count == 0)
          return;
        keys = new List<string>(pending);
        pending.Clear();
      }
      publish(keys);
    }

    sealed class Batch : IDisposable
    {
      PropertyChangeTracker tracker;

      public Batch(PropertyChangeTracker tracker)
      {
        this.tracker = tracker;
      }

      public void Dispose()
      {
        if (tracker == null)
          return;
        lock (tracker.pending)
          tracker.depth--;
        tracker.flush();
        tracker = null;
      }
    }
  }

  /// <summary>
  /// The driver as the host sees it: its properties, actions, events, errors and configuration.
  /// </summary>
  public abstract class BaseDriverEntity : IDisposable
  {
    readonly Dictionary<string, object> properties = new Dictionary<string, object>();
    readonly Dictionary<string, Action<DriverEntityValue?>> actions = new Dictionary<string, Action<DriverEntityValue?>>();
    readonly HashSet<string> events = new HashSet<string>();

    protected BaseDriverEntity()
    {
      PropertyChangeTracker = new PropertyChangeTracker(keys => PropertiesChanged?.Invoke(keys));
    }

    public PropertyChangeTracker PropertyChangeTracker { get; }
    public DataDrivenConfigurationController ConfigurationController { get; protected set; }

    public event Action<List<string>> PropertiesChanged;
    public event Action<string> EventRaised;
    public event Action<string> ErrorLogged;
    public event Action DefinitionChanged;

    public void RaiseDefinitionChangedEvent()
    {
      DefinitionChanged?.Invoke();
    }

    public void SetPropertyValue(string key, object value)
    {
      lock (properties)
        properties[key] = value;
      PropertyChangeTracker.changed(key);
    }

    public Dictionary<string, object> GetPropertyValues()
    {
      lock (properties)
        return new Dictionary<string, object>(properties);
    }

    public void AddAction(string name, string description, Action<DriverEntityValue?> handler)
    {
      lock (actions)
        actions[name] = handler;
    }

    public void RemoveAction(string name)
    {
      lock (actions)
        actions.Remove(name);
    }

    public List<string> ActionNames()
    {
      lock (actions)
        return actions.Keys.OrderBy(k => k).ToList();
    }

    /// <summary>
    /// False when the driver has no action of that name.
    /// </summary>
    public bool RunAction(string name, DriverEntityValue? value)
    {
      Action<DriverEntityValue?> handler;
      lock (actions)
        if (!actions.TryGetValue(name, out handler))
          return false;
      handler(value);
      return true;
    }

    public void AddEvent(string name, string description)
    {
      lock (events)
        events.Add(name);
    }

    public void RemoveEvent(string name)
    {
      lock (events)
        events.Remove(name);
    }

    public void RaiseEvent(string name)
    {
      lock (events)
        if (!events.Contains(name))
          return;
      EventRaised?.Invoke(name);
    }

    public void LogError(string message)
    {
      ErrorLogged?.Invoke(message);
    }

    public virtual void Dispose()
    {
    }
  }
}

// Namespaces the driver's pages import; nothing in them is called.
namespace Crestron.DeviceDrivers.EntityModel.Metadata.Prototypes
{
  internal static class Imported
  {
  }
}

namespace Crestron.DeviceDrivers.EntityModel.Lookup
{
  internal static class Imported
  {
  }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Handlers
{
  internal static class Imported
  {
  }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Configuration
{
  internal static class Imported
  {
  }
}
