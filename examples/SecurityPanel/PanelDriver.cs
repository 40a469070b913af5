/*
 * A security-panel driver as an SDK caller writes one: an extension holding the panel device, its
 * page and its alarm actions. The page's fields are applied with each clean configuration pass,
 * and every change the panel reports refreshes the page.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.EntityModel;
using SOLNOTEC.SDK.Host;

namespace SecurityPanel
{
  public class PanelDriver : CPLLCSDKExtension
  {
    public readonly CPLLCSDKDeviceSecurity page;
    public readonly CPLLCSDKDeviceSecuritySystem alarms;

    public PanelDriver(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECSecuritySystemDevice panel, CPLLCSDKDeviceSettings settings)
      : base(args, resources, panel, settings, "Panel")
    {
      page = new CPLLCSDKDeviceSecurity(this, panel, true);
      page.setOutput(isTesting ? toConsole : null, onException);
      page.establishAttributes(ApplyConfigurationItems);
      page.establishProperties();
      page.establishActions();
      page.establishEvents();
      page.Link();

      alarms = new CPLLCSDKDeviceSecuritySystem(this, panel);
      alarms.establishSetAlarms();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
    {
      base.ApplyConfigurationItems(action, stepId, values);
      if (eDict.Count == 0)
      {
        onEnd();
        page.RetrieveAttributes();
      }
      return handleApplyConfigurationItemsReturn();
    }

    public override void onUpdate()
    {
      page.update();
    }

    public override void Dispose()
    {
      page.Dispose();
      base.Dispose();
    }
  }
}
