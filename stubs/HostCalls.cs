// Stand-in of the host program's framework: the UI, dialog and SAP GUI calls that the runtime
// hands the host are printed and recorded here, in the order they arrive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.model.runtime
{
  public static class HostCalls
  {
    public static readonly List<string> Calls = new List<string>();

    public static void Add(string name, params object[] arguments)
    {
      string call = name + "(" + string.Join(", ", arguments.Select(a => a is string ? "\"" + a + "\"" : a?.ToString() ?? "null")) + ")";
      Calls.Add(call);
      Console.WriteLine("host: " + call);
    }
  }
}
