// Example host: FioriHost <launchpad URL> [NAME=value …], then one call a line on standard input.
using System;
using System.Linq;
using System.Web.Script.Serialization;

namespace FioriHost
{
  public static class Program
  {
    /// <summary>
    /// Exits with 2 and a usage line when no URL is given, and with 0 at end of input. Exceptions
    /// from Start are not caught here, while a failing call only prints its message and the loop
    /// goes on.
    /// </summary>
    public static int Main(string[] args)
    {
      if (args.Length == 0)
      {
        Console.Error.WriteLine("usage: FioriHost <launchpad URL> [NAME=value …]");
        return 2;
      }
      Host host = Host.Start(args[0], args.Skip(1).ToArray());
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        if (line.Trim().Length == 0)
          continue;
        try
        {
          object result = host.Call(line);
          // Strings print as they are; anything else, null included, prints as JSON.
          Console.WriteLine("= " + (result as string ?? new JavaScriptSerializer().Serialize(result)));
        }
        catch (Exception e)
        {
          Console.WriteLine("error: " + e.Message);
        }
      }
      return 0;
    }
  }
}
