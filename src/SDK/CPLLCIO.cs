/*
 * Configuration helpers shared by the drivers: whether the code runs under a debugger, the host's
 * items filled in from their defaults, the standard property keys, and the errors that mark fields
 * invalid. An error goes on the fields named for it with Configuration.errorsOn, otherwise under
 * its own key.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.SDK
{
  public static class PropertyKeys
  {
    public const string Host = "Host";
    public const string Port = "Port";
    public const string Username = "Username";
    public const string Password = "Password";
  }

  public static class CPLLCIO
  {
    public static bool isTesting()
    {
      return Debugger.IsAttached;
    }

    /// <summary>
    /// Items the host holds no value for show their default.
    /// </summary>
    public static void fillIn(List<ConfigurationItem> items)
    {
      foreach (ConfigurationItem item in items)
        if (item.Value == null)
          item.Value = item.Default;
    }

    public static void invalidIPAddress(Dictionary<string, string> eDict, CPLLCSDKConfiguration configuration)
    {
      invalid(eDict, configuration, "uix.invalidIPAddress");
    }

    public static void invalidUsernamePassword(Dictionary<string, string> eDict, CPLLCSDKConfiguration configuration)
    {
      invalid(eDict, configuration, "uix.invalidUsernamePassword");
    }

    public static void invalidToken(Dictionary<string, string> eDict, CPLLCSDKConfiguration configuration)
    {
      invalid(eDict, configuration, "uix.invalidToken");
    }

    public static void invalidURL(Dictionary<string, string> eDict, CPLLCSDKConfiguration configuration)
    {
      invalid(eDict, configuration, "uix.invalidURL");
    }

    static void invalid(Dictionary<string, string> eDict, CPLLCSDKConfiguration configuration, string error)
    {
      foreach (string key in configuration.errorFields(error))
        eDict[key] = error;
    }
  }
}
