// Stand-in of the host program's framework: tracing and logging. Log prints each line to
// standard error and keeps it in Lines; Footprint traces nothing.
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.util.trace
{
  public static class Log
  {
    public static readonly List<string> Lines = new List<string>();

    public static void Verbose(params object[] parts) => Write("VERBOSE", string.Concat(parts));
    public static void Debug(object message) => Write("DEBUG", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void LogException(Exception exception, string message) => Write("ERROR", message + ": " + exception.Message);

    private static void Write(string level, object message)
    {
      Lines.Add(level + " " + message);
      Console.Error.WriteLine("[" + level + "] " + message);
    }
  }

  public class Footprint : IDisposable
  {
    public Footprint(params object[] details) { }
    public void Dispose() { }
  }

  public class Footprint<TAmbit> : Footprint { }
}

namespace com.sap.nw.nwbc.util.trace.ambit
{
  public static class Ambits
  {
    public class HttpRuntime { }
  }
}
