/*
 * Checks whether a backend named by a SAP GUI style URL can be reached by running niping.exe from
 * the SAP GUI server directory. TryConnect derives one or two host/port targets, builds a command
 * line for each and stops at the first one whose output reports a successful connect. Successful
 * pairs are kept in a static cache shared by all callers, so repeating a check skips the process.
 * A single static Process object is reused for every run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.fioriruntime.util
{
  /// <summary>
  /// Utility class for checking the connectivity to a backend system with niping.
  /// </summary>
  public class NiPing
  {
    private static bool IsNiPingInstalled =>
      NiPingExePath.IsSet() && File.Exists(NiPingExePath);
    public static bool TryConnect(string targetUrl)
    {
      foreach (var (host, port) in GetNiPingTargets(targetUrl))
      {
        var arguments = CreateNiPingArgumentString(host, port);
        if (DoNiPing(arguments, host, port))
          return true;
      }
      
      return false;
    }

    /// <summary>
    /// The host is the sap-rfc-host parameter, else the connect string, else the message server,
    /// else the plain host; the port is the service, else the port. A differing landscape message
    /// server for the system id is yielded first. Because this is an iterator, it stops as soon as
    /// TryConnect succeeds.
    /// </summary>
    internal static IEnumerable<(string host, string port)> GetNiPingTargets(string targetUrl)
    {
      var sapGuiUrl = new SapguiUrl(targetUrl);
      var sapRfcHost = BaseUrlUtil.GetUrlParameterValue(targetUrl, "sap-rfc-host");
      var connectString = sapGuiUrl.ConnectString;

      var host = sapRfcHost.IsSet() ? sapRfcHost
        : connectString.IsSet() ? connectString
        : (sapGuiUrl.MessageServer.IsSet() ? sapGuiUrl.MessageServer : sapGuiUrl.Host);
      var port = sapGuiUrl.Service.IsSet() ? sapGuiUrl.Service : sapGuiUrl.Port;
      
      if (sapGuiUrl.SystemId.IsSet())
      {
        var messageServerFromLandscape = com.sap.nw.nwbc.config.ServiceLandscape.Landscape.Instance.GetMessageServerByName(sapGuiUrl.SystemId);      
        if (messageServerFromLandscape is not null)
        {
          if (messageServerFromLandscape.Host.Equals(host) == false || messageServerFromLandscape.Port.Equals(port) == false)
            yield return (messageServerFromLandscape.Host, messageServerFromLandscape.Port); 
        }
      }
      
      yield return (host, port);
    }

    internal static string CreateNiPingArgumentString(string host, string port, string timeOutSeconds = "1")
    {
      // For example, host "srv 1" and port "3200" give "-c -H srv1 -S 3200 -X 9 -I 1".
      return "-c -H " + SanitizeArgument(host) + " -S " + SanitizeArgument(port) + " -X 9 -I " + SanitizeArgument(timeOutSeconds);
    } 

    private static string SanitizeArgument(string value)
    {
      // Stripping whitespace and double quotes keeps each value a single argument; null stays null
      // and adds nothing to the string.
      return value == null ? null : new string(value.Where(c => !char.IsWhiteSpace(c) && c != '"').ToArray());
    }
    
    private static bool DoNiPing(string arguments, string host, string port)
    {
      try
      {
        using (new Footprint<Ambits.HttpRuntime>())
        { 
          // A cache hit needs the cached port for this host to match the requested port.
          if (CachedDestinations.ContainsKey(host) && CachedDestinations[host].Equals(port))
          {
            Log.Verbose("Connectivity check by niping was already done successfully, cached and not needed anymore");
            return true;
          }

          // When niping.exe is absent, no process starts and the method returns false.
          if (IsNiPingInstalled)
          {
            Log.Verbose("niping.exe is installed on this machine. Start process " + NiPingExePath + " with argument " + arguments + " and wait until process is exited.");
            var processStartInfo = new ProcessStartInfo(NiPingExePath, arguments )
            { UseShellExecute   = false, // Must be false when RedirectStandardOutput is set to true
              RedirectStandardOutput   = true, // Capture output to read it
              CreateNoWindow = true // Avoid opening a new window for the process
            }; 
            process.StartInfo = processStartInfo;
            process.Start(); 
            
            // ReadToEnd blocks until niping closes its output; success is judged only by the text
            // below.
            var outputData = process.StandardOutput.ReadToEnd();
            
            if (outputData.Contains("connect to server o.k."))
            {
              Log.Verbose("Ping was done successfully, output returns : " + outputData);
              // The host keeps only the port that answered last.
              CachedDestinations[host] = port;
              return true;
            }     
            else
            {
              Log.Verbose("Ping by niping failed, output returns : " + outputData);
              return false;
            }
          }
        } 
      }
      catch(Exception e)
      {
        Log.LogException(e, "Starting NiPing process failed: " + NiPingExePath + " " + arguments);
      }
      finally
      {
        try
        {
          // HasExited throws InvalidOperationException when the shared Process was never started,
          // for example when niping is not installed.
          if(!process.HasExited)
          {
            Log.Verbose("NiPing process is finished."); 
            process.Close();
          }
        }
        catch (InvalidOperationException)
        {
          // No process is associated with this instance.
        }
      }
      return false;
    }
  
    static Process process = new Process();    
    static Dictionary<string, string> CachedDestinations = new();
    static string NiPingExePath => Path.GetDirectoryName(SapguiEnvironment.SapguiServerExePath) + @"\niping.exe";
  }
}
