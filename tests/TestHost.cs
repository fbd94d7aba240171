using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.fioriruntime.session;
using com.sap.nw.nwbc.fioriruntime.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using FioriHost;

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  /// <summary>Starts the example host afresh for a test.</summary>
  internal static class TestHost
  {
    public const string Url = "https://flp.example/sap/bc/ui2/flp?sap-client=100&sap-language=EN&sap-user=ALICE#Sales-display";

    /// <summary>The host with no settings but those given, and nothing recorded yet.</summary>
    public static Host Start(string url = Url, params string[] settings)
    {
      foreach (CfgEnums key in Enum.GetValues(typeof(CfgEnums)))
        NwbcConfiguration.Instance.SetSinglePropertyValue(key, null);
      CommandLineOptions.Password = null;
      Environment.SetEnvironmentVariable("SAPGUI_DIR", null);
      HostCalls.Calls.Clear();
      Log.Lines.Clear();
      return Host.Start(url, settings);
    }

    /// <summary>A further session of the host's connection, whose page answers each call with answer.</summary>
    public static FioriEpcmApi Page(Host host, Func<object, string, object> answer)
    {
      var session = (SapFioriSession)host.Connection.CreateSession(new Node(host.Connection, host.Connection.Url));
      session.ScriptExecutor = (target, function, arguments) => Task.FromResult(answer(target, function));
      return (FioriEpcmApi)session.WindowExternal.getPrivateEpcm();
    }

    /// <summary>The SAP GUI folder that holds the niping stand-in.</summary>
    public static string SapguiDir
    {
      get
      {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "sapgui")))
          dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs", "sapgui");
      }
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int ClosedPort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public static string Plain(SecureString value) => value == null ? null : new NetworkCredential("", value).Password;
  }

  internal class JavascriptResponse : IJavascriptResponse
  {
    public bool Success { get; set; }
    public object Result { get; set; }
  }
}
