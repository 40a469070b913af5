/*
 * An action of the driver's entity that the host runs by name: Add adds it and returns it so the
 * caller can attach onExecuted, which gets the action's name and the value the host ran it with.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.EntityModel
{
  public class SOLNOTECAction
  {
    public Action<string, DriverEntityValue?> onExecuted;

    public static SOLNOTECAction Add(ICPLLCOwner owner, string name, string text)
    {
      var action = new SOLNOTECAction();
      owner.Entity.AddAction(name, text, value => action.onExecuted?.Invoke(name, value));
      return action;
    }

    public static void Remove(ICPLLCOwner owner, string name)
    {
      owner.Entity.RemoveAction(name);
    }
  }
}
