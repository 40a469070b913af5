/*
 * Exposes a security panel's alarms as named actions and turns each action into changes to the
 * flags on its security-system capability. establishSetAlarms rebuilds the action list. It removes
 * every alarm action, adds back one for each alarm the capability supports, then announces that
 * the definition has changed. Each action's handler calls setAlarm or clearAlarms, and both check
 * licensing and availability before changing flags and calling Update. The burglar action first
 * goes through ArmingAlarm, which ignores the request while the arming mode is None.
 */
using SOLNOTEC.BaseClass.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.EntityModel
{
  public class CPLLCSDKDeviceSecuritySystem : CPLLCSDKDeviceModel
  {
    #region Enums

    // The Security System Alarm Type
    public enum Alarm
    {
      Burglar,
      Fire,
      Medical,
      Tamper
    }

    #endregion Enums

    #region Constants

    /// <summary>
    /// These names identify the actions both when they are removed and when they are added again,
    /// so each one must stay distinct.
    /// </summary>
    public const string cnBurglarAlarm = "securityBurglarAlarm";
    public const string cnFireAlarm = "securityFireAlarm";
    public const string cnMedicalAlarm = "securityMedicalAlarm";
    public const string cnTamperAlarm = "securityTamperAlarm";
    public const string cnClearAlarms = "securityClearAlarms";

    #endregion Constants

    #region Constructors

    public CPLLCSDKDeviceSecuritySystem(ICPLLCOwner owner, SOLNOTECSecuritySystemDevice device) : base(owner, device) { }

    #endregion Constructors

    #region Constructor Script

    public void establishSetAlarms()
    {
      onConsole?.Invoke($"establishSetAlarms for {Device.Name}");
      try
      {
        var securitySystem = securitySystemCapability();

        // All five actions are removed first, so the method can run again without duplicating an
        // action or keeping one whose capability flag has become false.
        SOLNOTECAction.Remove(Entity(), cnBurglarAlarm);
        SOLNOTECAction.Remove(Entity(), cnFireAlarm);
        SOLNOTECAction.Remove(Entity(), cnMedicalAlarm);
        SOLNOTECAction.Remove(Entity(), cnTamperAlarm);
        SOLNOTECAction.Remove(Entity(), cnClearAlarms);

        // An action is added only when the capability has the matching property. The clear action
        // depends on hasIsAlarmActive rather than on any single alarm.
        if (securitySystem.hasIsBurglarAlarmActive)
          SOLNOTECAction.Add(Entity(), cnBurglarAlarm, $"When {Device.Name} security system burglar alarm is enabled").onExecuted += (property, value) => ArmingAlarm();
        if (securitySystem.hasIsFireAlarmActive)
          SOLNOTECAction.Add(Entity(), cnFireAlarm, $"When {Device.Name} security system fire alarm is enabled").onExecuted += (property, value) => { setAlarm(Alarm.Fire); };
        if (securitySystem.hasIsMedicalAlarmActive)
          SOLNOTECAction.Add(Entity(), cnMedicalAlarm, $"When {Device.Name} security system medical alarm is enabled").onExecuted += (property, value) => { setAlarm(Alarm.Medical); };
        if (securitySystem.hasIsTamperAlarmActive)
          SOLNOTECAction.Add(Entity(), cnTamperAlarm, $"When {Device.Name} security system tamper alarm is enabled").onExecuted += (property, value) => { setAlarm(Alarm.Tamper); };
        if (securitySystem.hasIsAlarmActive)
          SOLNOTECAction.Add(Entity(), cnClearAlarms, $"When {Device.Name} security system clear alarms command is requested").onExecuted += (property, value) => clearAlarms();

        // Lets listeners know that the entity's set of actions has just changed.
        Entity().Entity.RaiseDefinitionChangedEvent();
      }
      catch (System.Exception ex)
      {
        onException?.Invoke($"establishSetAlarms for {Device.Name}", ex);
      }
    }

    private void ArmingAlarm()
    {
      onConsole?.Invoke($"{Device.Name} Arming Alarm {securitySystemCapability().armingMode}");
      // For example, when the arming mode is None, the burglar action only logs the mode and
      // returns, so no flag changes and Update is not called.
      if (securitySystemCapability().armingMode == SOLNOTECSecuritySystemArmingMode.None)
        return;
      setAlarm(Alarm.Burglar);
    }

    #endregion Constructor Script

    #region Alarm Setting

    public void setAlarm(Alarm alarm)
    {
      onConsole?.Invoke($"setAlarm {Device.Name} ({alarm}) Licensed:{Entity().isLicensed} Available:{Device.isAvailable}");
      // When the entity is unlicensed or the device is unavailable, the method leaves every flag
      // as it is and skips Update.
      if (!Entity().isLicensed || !Device.isAvailable)
        return;
      var s = securitySystemCapability();
      switch (alarm)
      {
        case Alarm.Burglar: s.isBurglarAlarmActive = true; break;
        case Alarm.Fire: s.isFireAlarmActive = true; break;
        case Alarm.Medical: s.isMedicalAlarmActive = true; break;
        case Alarm.Tamper: s.isTamperAlarmActive = true; break;
      }
      // Raising any single alarm also sets the summary flag, so isAlarmActive is true after every
      // successful call.
      s.isAlarmActive = true;
      Update();
    }

    public void clearAlarms()
    {
      onConsole?.Invoke($"clearAlarms {Device.Name} Licensed:{Entity().isLicensed} Available:{Device.isAvailable}");
      if (!Entity().isLicensed || !Device.isAvailable)
        return;
      var s = securitySystemCapability();
      // All alarms are cleared together along with the summary flag; this class offers no way to
      // clear one alarm alone.
      s.isBurglarAlarmActive = false;
      s.isFireAlarmActive = false;
      s.isMedicalAlarmActive = false;
      s.isTamperAlarmActive = false;
      s.isAlarmActive = false;
      Update();
    }

    /// <summary>
    /// Casts Device and reads its security-system capability again on every call instead of keeping
    /// a reference.
    /// </summary>
    private SOLNOTECSecuritySystem securitySystemCapability() => (Device as SOLNOTECSecuritySystemDevice).Capabilities.securitySystem;

    #endregion Alarm Setting
  }
}
