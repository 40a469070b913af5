/*
 * Writes a module's log lines to the console, each with the time and the module's name.
 */
using System;

namespace SOLNOTEC.Support
{
  public class SOLNOTECLogger
  {
    readonly string module;

    public SOLNOTECLogger(string module)
    {
      this.module = module;
    }

    public void write(string text)
    {
      Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {module}: {text}");
    }
  }
}
