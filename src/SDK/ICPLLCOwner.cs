/*
 * The contracts between a driver and the SDK pieces it holds. The owner is the driver's extension:
 * it holds the settings, the configuration helper (Configuration), the properties and licence state
 * that pages and device models read and write. The other interfaces only mark what a piece is.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
  public interface ICPLLCOwner
  {
    CPLLCSDKDeviceSettings Settings { get; }
    CPLLCSDKConfiguration Configuration { get; }
    Extension.CPLLCSDKExtensionBase Base { get; }
    BaseDriverEntity Entity { get; }
    Dictionary<string, ICPLLCProperty> Properties { get; }
    bool isTesting { get; }
    bool isLicensed { get; }
    bool initializing { get; }
    bool isEnabled { get; set; }
    bool isInitialized { get; set; }

    void beginExtension(bool property, bool items);
    void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
  }

  public interface ICPLLCDevice
  {
  }

  public interface ICPLLCDeviceExtension
  {
  }

  public interface ICPLLCDevicePage
  {
  }

  public interface ICPLLCProperty
  {
  }
}
