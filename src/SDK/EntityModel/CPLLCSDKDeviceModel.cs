/*
 * Joins a device to the driver that owns it. Update publishes the device's new state through the
 * owner, whose onUpdate refreshes what the host sees.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.EntityModel
{
  public class CPLLCSDKDeviceModel : ICPLLCDevice
  {
    readonly ICPLLCOwner owner;

    public CPLLCSDKDeviceModel(ICPLLCOwner owner, SOLNOTECBaseDevice device)
    {
      this.owner = owner;
      Device = device;
    }

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public SOLNOTECBaseDevice Device { get; }

    public ICPLLCOwner Entity()
    {
      return owner;
    }

    public void Update()
    {
      onConsole?.Invoke($"CPLLCSDKDeviceModel.Update() {Device.Name}");
      try
      {
        owner.Base.onUpdate();
      }
      catch (Exception e)
      {
        onException?.Invoke($"CPLLCSDKDeviceModel.Update() {Device.Name}", e);
      }
    }
  }
}
