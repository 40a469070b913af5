/*
 * The driver's configuration fields (Configuration). Text and number fields become items of the
 * host's definition, with a default and, for numbers, a range; saved fields are hidden values that
 * the driver stores through the host's configuration controller, so that they come back with the
 * restore step. Values arrive from the host's configuration passes, and a number outside its range
 * is refused with uix.outOfRange.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
  public class CPLLCSDKConfiguration
  {
    public const string cPolling = "PollingSeconds";
    public const string cOutOfRange = "uix.outOfRange";

    class Field
    {
      public object Value;
      public long? Min;
      public long? Max;
    }

    readonly Dictionary<string, Field> fields = new Dictionary<string, Field>();
    readonly Dictionary<string, string[]> errorKeys = new Dictionary<string, string[]>();
    bool toItems = true;

    public CPLLCSDKConfiguration(DriverControllerCreationArgs args)
    {
      Args = args;
    }

    public Action<string> onConsole;
    public DriverControllerCreationArgs Args { get; }
    public DataDrivenConfigurationController ConfigurationController { get; set; }
    /// <summary>
    /// True once the host's restore step has run.
    /// </summary>
    public bool isRestored { get; set; }

    /// <summary>
    /// Fields added from now on become host items only when items is true.
    /// </summary>
    internal void begin(bool items)
    {
      toItems = items;
    }

    public void addString(string key, string label, string description, string defaultValue = "", bool required = false, bool secret = false)
    {
      add(key, label, description, defaultValue, null, null, required, secret);
    }

    public void addNumber(string key, string label, string description, long defaultValue, long min, long max)
    {
      add(key, label, description, defaultValue, min, max, false, false);
    }

    public void addPolling(int defaultSeconds, int min, int max)
    {
      addNumber(cPolling, "Polling", "Seconds between polls", defaultSeconds, min, max);
    }

    public void addSaved<T>(string key, T defaultValue)
    {
      lock (fields)
        fields[key] = new Field { Value = defaultValue };
    }

    void add(string key, string label, string description, object defaultValue, long? min, long? max, bool required, bool secret)
    {
      lock (fields)
        fields[key] = new Field { Value = defaultValue, Min = min, Max = max };
      if (!toItems)
        return;
      Args.Definition.Items.RemoveAll(i => i.Key == key);
      Args.Definition.Items.Add(new ConfigurationItem
      {
        Key = key, Label = label, Description = description, Default = new DriverEntityValue(defaultValue),
        Min = min, Max = max, Required = required, Secret = secret
      });
    }

    object get(string key)
    {
      lock (fields)
        return fields.TryGetValue(key, out Field f) ? f.Value : null;
    }

    public string getString(string key)
    {
      object value = get(key);
      return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public long getLong(string key)
    {
      object value = get(key);
      return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 0 when the driver has no polling field.
    /// </summary>
    public int getPollingSeconds()
    {
      return (int)getLong(cPolling);
    }

    public T getSaved<T>(string key, T defaultValue)
    {
      return get(key) is T value ? value : defaultValue;
    }

    /// <summary>
    /// Keeps the value and hands it to the host, which gives it back on the restore step.
    /// </summary>
    public void storeSaved(string key, object value, DataDrivenConfigurationController controller)
    {
      onConsole?.Invoke($"Configuration.storeSaved({key})");
      lock (fields)
        fields[key] = new Field { Value = value };
      controller?.SaveValue(key, new DriverEntityValue(value));
    }

    /// <summary>
    /// The error is shown on these fields.
    /// </summary>
    public void errorsOn(string errorKey, string[] keys)
    {
      lock (errorKeys)
        errorKeys[errorKey] = keys;
    }

    internal string[] errorFields(string errorKey)
    {
      lock (errorKeys)
        return errorKeys.TryGetValue(errorKey, out string[] keys) ? keys : new[] { errorKey };
    }

    /// <summary>
    /// Sets a value from the host, in the type of the field's default; a key the driver did not
    /// add is kept as text. Returns whether the value changed; a refused number leaves it as it was.
    /// </summary>
    internal bool setValue(string key, DriverEntityValue? value, out string error)
    {
      onConsole?.Invoke($"Configuration.setValue({key})");
      error = null;
      string text = value?.ToString() ?? string.Empty;
      lock (fields)
      {
        fields.TryGetValue(key, out Field f);
        if (f == null)
          fields[key] = f = new Field { Value = string.Empty };

        object next = text;
        if (f.Value is long)
        {
          long number;
          if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < f.Min || number > f.Max)
          {
            error = cOutOfRange;
            return false;
          }
          next = number;
        }

        bool changed = !Equals(f.Value, next);
        f.Value = next;
        return changed;
      }
    }
  }
}
