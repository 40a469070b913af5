/*
 * Stand-in for the home-automation host program, which is not rebuilt: it does the host's part
 * for the TV driver and no more. It creates the driver, runs the restore step with what it kept,
 * then reads commands from standard input:
 *   items              the driver's configuration fields and their values
 *   set KEY VALUE      a configuration value, applied by the next apply
 *   apply              a test step, then the apply step if the test found no errors
 *   run ACTION [VALUE] runs one of the driver's actions
 *   actions | props    the driver's actions, or its properties and their values
 *   debug on|off       the host's debug flag for the driver
 *   quit
 * Errors, events and definition changes are printed as they come.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Panasonic.Viera;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace HostStandIn
{
  public static class Program
  {
    const string step = "Main";

    public static int Main(string[] args)
    {
      var creation = new DriverControllerCreationArgs("controller-1");
      var resources = new DriverImplementationResources();
      var values = new Dictionary<string, DriverEntityValue?>();

      using (var driver = new Extension(creation, resources))
      {
        driver.ErrorLogged += text => Console.WriteLine($"error: {text}");
        driver.EventRaised += name => Console.WriteLine($"event: {name}");
        driver.DefinitionChanged += () => Console.WriteLine("definition changed");

        foreach (ConfigurationItem item in creation.Definition.Items)
          values[item.Key] = item.Value;
        apply(driver, Apply.RestoreValues, values.Concat(driver.ConfigurationController.SavedValues()));
        Console.WriteLine("host ready: items, set KEY VALUE, apply, actions, run ACTION [VALUE], props, debug on|off, quit");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
          string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
          string command = words.Length > 0 ? words[0] : string.Empty;
          if (command == "quit")
            break;
          else if (command == "items")
            foreach (ConfigurationItem item in creation.Definition.Items)
              Console.WriteLine($"{item.Key} = '{(values.TryGetValue(item.Key, out DriverEntityValue? v) ? v : item.Value)}' ({item.Label}: {item.Description})");
          else if (command == "set" && words.Length >= 2)
            values[words[1]] = new DriverEntityValue(words.Length > 2 ? words[2] : string.Empty);
          else if (command == "apply")
          {
            if (apply(driver, Apply.TestValuesForStep, values))
              apply(driver, Apply.ApplyValuesForStep, values);
          }
          else if (command == "actions")
            Console.WriteLine(string.Join(" ", driver.ActionNames()));
          else if (command == "run" && words.Length >= 2)
          {
            DriverEntityValue? value = words.Length > 2 ? new DriverEntityValue(words[2]) : (DriverEntityValue?)null;
            Console.WriteLine(driver.RunAction(words[1], value) ? $"ran {words[1]}" : $"no action {words[1]}");
          }
          else if (command == "props")
            foreach (KeyValuePair<string, object> p in driver.GetPropertyValues().OrderBy(p => p.Key))
              Console.WriteLine($"{p.Key} = {p.Value}");
          else if (command == "debug" && words.Length == 2)
          {
            resources.InitLogger.DebugEnabled = words[1] == "on";
            Console.WriteLine($"host debug flag {resources.InitLogger.DebugEnabled}");
          }
          else if (command != string.Empty)
            Console.WriteLine("commands: items, set KEY VALUE, apply, actions, run ACTION [VALUE], props, debug on|off, quit");
        }
      }
      return 0;
    }

    /// <summary>
    /// One configuration step; prints its errors and returns whether there were none.
    /// </summary>
    static bool apply(Extension driver, Apply action, IEnumerable<KeyValuePair<string, DriverEntityValue?>> values)
    {
      ConfigurationItemErrors errors = driver.ConfigurationController.ApplyConfigurationItemValues(action, step, values.ToDictionary(v => v.Key, v => v.Value));
      Console.WriteLine(errors == null || errors.Count == 0 ? $"{action}: no errors"
                        : $"{action}: " + string.Join(", ", errors.Select(e => $"{e.Key}: {e.Value}")));
      return errors == null || errors.Count == 0;
    }
  }
}
