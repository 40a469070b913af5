/*
 * Events of the driver's entity that the host can react to. A change event is a pair: its first
 * event fires when Update(true) follows false, its second when Update(false) follows true; after
 * Reset the last state is forgotten, so the next Update fires nothing.
 */
using System;
using SOLNOTEC.SDK;

namespace SOLNOTEC.SDK.EntityModel
{
  public static class SOLNOTECEvent
  {
    public static void Add(ICPLLCOwner owner, string name, string text)
    {
      owner.Entity.AddEvent(name, text);
    }

    public static void Remove(ICPLLCOwner owner, string name)
    {
      owner.Entity.RemoveEvent(name);
    }
  }

  public class SOLNOTECChangeEvent
  {
    readonly ICPLLCOwner owner;
    readonly string onName;
    readonly string offName;
    bool? last;

    public SOLNOTECChangeEvent(ICPLLCOwner owner, string onName, string onText, string offName, string offText)
    {
      this.owner = owner;
      this.onName = onName;
      this.offName = offName;
      SOLNOTECEvent.Add(owner, onName, onText);
      SOLNOTECEvent.Add(owner, offName, offText);
    }

    public Action<string> onConsole;
    public Action<string, Exception> onException;

    public void Update(bool state)
    {
      bool? before = last;
      last = state;
      if (before == null || before == state)
        return;
      onConsole?.Invoke($"SOLNOTECChangeEvent {(state ? onName : offName)}");
      try
      {
        owner.Entity.RaiseEvent(state ? onName : offName);
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTECChangeEvent.Update()", e);
      }
    }

    public void Reset()
    {
      last = null;
    }
  }
}
