/*
 * A module's debug logging switch. It is on when it was made on, or while alsoOn (the host's debug
 * flag) says so; after Start it looks at alsoOn every second and reports each change through
 * onChanged. Log writes a line through Logger only while the switch is on.
 */
using System;
using System.Reflection;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class SOLNOTECDebugSwitch : IDisposable
  {
    readonly bool on;
    Timer timer;

    public SOLNOTECDebugSwitch(Assembly assembly, string module, bool on)
    {
      this.on = on;
      isOn = on;
      Logger = new SOLNOTECLogger($"{assembly.GetName().Name} {module}");
    }

    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<bool> onChanged;
    public Func<bool> alsoOn;

    public bool isOn { get; private set; }
    public SOLNOTECLogger Logger { get; }

    public void Start()
    {
      check();
      timer = new Timer(state => check(), null, 1000, 1000);
    }

    void check()
    {
      try
      {
        bool now = on || (alsoOn?.Invoke() ?? false);
        if (now == isOn)
          return;
        isOn = now;
        onConsole?.Invoke($"SOLNOTECDebugSwitch: debugging {now}");
        onChanged?.Invoke(now);
      }
      catch (Exception e)
      {
        onException?.Invoke("SOLNOTECDebugSwitch.check()", e);
      }
    }

    public void Log(string text)
    {
      if (isOn)
        Logger.write(text);
    }

    public void Dispose()
    {
      timer?.Dispose();
    }
  }
}
