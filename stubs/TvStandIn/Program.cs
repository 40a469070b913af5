/*
 * Starts the TV stand-in: dotnet run --project stubs/TvStandIn -- --port 55000 [--encrypted]
 * [--apps "Netflix=0A1B,YouTube=0C2D"]. Each line typed on standard input (power_on, power_off,
 * standby) sets the set's power state; at the end of input it goes on serving until stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TvStandIn
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      int port = 55000;
      bool encrypted = false;
      var apps = new Dictionary<string, string>();

      for (int i = 0; i < args.Length; i++)
      {
        if (args[i] == "--port" && i + 1 < args.Length)
          port = int.Parse(args[++i]);
        else if (args[i] == "--encrypted")
          encrypted = true;
        else if (args[i] == "--apps" && i + 1 < args.Length)
          foreach (string entry in args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries))
          {
            string[] pair = entry.Split('=', 2);
            if (pair.Length == 2)
              apps[pair[0].Trim()] = pair[1].Trim();
          }
        else
        {
          Console.Error.WriteLine("usage: TvStandIn [--port N] [--encrypted] [--apps Name=HEXID,...]");
          return 2;
        }
      }

      using (var tv = new Television(port, encrypted, apps, Console.WriteLine))
      {
        tv.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
          tv.command(line);
        Thread.Sleep(Timeout.Infinite);
      }
      return 0;
    }
  }
}
