// The host's part, and no more: it wires the host services, starts the runtime on a launchpad
// URL and hands the runtime the page's calls, one line each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Threading;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.fioriruntime.services;
using com.sap.nw.nwbc.fioriruntime.session;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;

namespace FioriHost
{
  /// <summary>
  /// Start fills Connection, Session and the session's EPCM object, which receives every unprefixed
  /// call. The three services exist from construction, so Start can register and inject them before
  /// the runtime starts.
  /// </summary>
  public class Host
  {
    public FioriConnection Connection { get; private set; }
    public SapFioriSession Session { get; private set; }
    public IEpcmApi Epcm { get; private set; }
    public FioriService Fiori { get; } = new FioriService();
    public FioriTestPageService TestPage { get; } = new FioriTestPageService();
    public JouleService Joule { get; } = new JouleService();

    /// <summary>
    /// Reads the launchpad URL as the host's command line, then NAME=value settings: password,
    /// SapGuiType of the landscape, a configuration value, or else an environment variable such as SAPGUI_DIR.
    /// </summary>
    public static Host Start(string url, params string[] settings)
    {
      CommandLineOptions.SapNwbcUrl = new SapNwbcUrl(url);
      var sapGuiType = FlpSapGuiTypeID.UNKNOWN;
      foreach (string setting in settings)
      {
        // The name ends at the first '=' and the value is everything after it, so "a=b=c" sets a
        // to "b=c". A setting without '=' makes Substring throw, which ends Start.
        string name = setting.Split('=')[0], value = setting.Substring(name.Length + 1);
        // Names match case-sensitively, in this order. A SapGuiType value must name an
        // FlpSapGuiTypeID member, or Enum.Parse throws. A CfgEnums name, or any integer text
        // (which Enum.TryParse also accepts), is stored in the configuration as a string. Anything
        // else, such as SAPGUI_DIR, becomes a process environment variable.
        if (name == "password")
          CommandLineOptions.Password = value;
        else if (name == "SapGuiType")
          sapGuiType = (FlpSapGuiTypeID)Enum.Parse(typeof(FlpSapGuiTypeID), value);
        else if (Enum.TryParse(name, out CfgEnums key))
          NwbcConfiguration.Instance.SetSinglePropertyValue(key, value);
        else
          Environment.SetEnvironmentVariable(name, value);
      }

      var host = new Host();
      RuntimeServices.Connections = new ConnectionService();
      RuntimeServices.UiCallbacks = new UiCallbacks();
      RuntimeServices.RuntimeContent = new RuntimeContent();
      RuntimeServices.FioriTestPage = host.TestPage;
      host.TestPage.TestPageResultReturned += result => Console.WriteLine("test page result: " + result);
      // Only these four objects are wired to one another: each [Inject] property gets the first of
      // them whose type fits. This happens before FioriRuntime.Instance.Init.
      Inject(RuntimeServices.Connections, host.Fiori, host.TestPage, host.Joule);

      FioriRuntime.Instance.Init(null);
      host.Connection = (FioriConnection)FioriRuntime.Instance.CreateTemporaryConnection(new Uri(url), CommandLineOptions.SapNwbcUrl, ConnectionType.Fiori);
      ((LandscapeServiceFiori)host.Connection.LandscapeService).SapGuiType = sapGuiType;
      host.Connection.Connect(new CanvasWindowId(1));
      Console.WriteLine("connected: " + host.Connection.Url);
      host.Session = (SapFioriSession)host.Connection.CreateSession(new Node(host.Connection, host.Connection.Url));
      // Stands in for the page: each call is printed, with "flp." before the name when a target is
      // given, and completes at once with null. So anything the runtime awaits from the page gets
      // null; function init with arguments [1, "a"] prints "page: init(1, a)".
      host.Session.ScriptExecutor = (target, function, arguments) =>
      {
        Console.WriteLine("page: " + (target == null ? "" : "flp.") + function + "(" + string.Join(", ", arguments ?? new object[0]) + ")");
        return Task.FromResult<object>(null);
      };
      host.Epcm = host.Session.WindowExternal.getPrivateEpcm();
      return host;
    }

    /// <summary>Fills each [Inject] property with the service of its type.</summary>
    private static void Inject(params object[] services)
    {
      // Non-public properties count too. First picks the earliest service in argument order that
      // is assignable, possibly the object itself, and throws InvalidOperationException when none
      // is.
      foreach (object service in services)
        foreach (PropertyInfo property in service.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                   .Where(p => p.IsDefined(typeof(InjectAttribute))))
          property.SetValue(service, services.First(property.PropertyType.IsInstanceOfType));
    }

    /// <summary>
    /// Makes one call, "name arg…" with JSON arguments, on the object its prefix names, by name as
    /// the browser's script bridge does; a Task is awaited. Queued navigation runs afterwards.
    /// </summary>
    public object Call(string line)
    {
      string[] parts = line.Trim().Split(new[] { ' ' }, 2);
      string[] path = parts[0].Split('.');
      // One segment addresses Epcm. Otherwise the first segment picks the object and the last is
      // the member, so middle segments are ignored: "fiori.a.b" reaches member b of Fiori.
      object target = path.Length == 1 ? Epcm
        : path[0] == "tabs" ? Session.WindowExternal.ManageTabByScriptAPI
        : path[0] == "fiori" ? Fiori
        : path[0] == "testpage" ? TestPage
        : path[0] == "joule" ? (object)Joule
        : throw new ArgumentException("unknown object " + path[0]);
      string name = path.Last();
      List<object> arguments = ParseArguments(parts.Length > 1 ? parts[1] : "");

      object result;
      // The first public method with this name that can take this many arguments wins, counting
      // static, instance and inherited methods. Its remaining parameters must all be optional.
      // Argument types are not compared, so among overloads reflection order decides.
      MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == name
        && m.GetParameters().Length >= arguments.Count && m.GetParameters().Skip(arguments.Count).All(p => p.IsOptional));
      if (method != null)
      {
        ParameterInfo[] parameters = method.GetParameters();
        object[] values = parameters.Select((p, i) => i < arguments.Count ? Convert(arguments[i], p.ParameterType) : p.DefaultValue).ToArray();
        try
        {
          result = method.Invoke(target, values);
        }
        catch (TargetInvocationException e)
        {
          throw e.InnerException;
        }
        // Waiting blocks this thread, and a faulted task throws AggregateException here. Result is
        // read by reflection because Task<T> is generic; it stays null when the task's runtime
        // type has no Result property.
        if (result is Task task)
        {
          task.Wait();
          result = task.GetType().GetProperty("Result")?.GetValue(task);
        }
      }
      else
      {
        PropertyInfo property = target.GetType().GetProperty(name);
        if (property == null || arguments.Count > 0)
          throw new MissingMemberException(target.GetType().Name, name);
        result = property.GetValue(target);
      }
      // Runs only after a call that returned; when a call throws, the work it queued waits for the
      // next Pump.
      Pump();
      return result;
    }

    /// <summary>
    /// Null and values already of the parameter type pass unchanged. Enums parse from a name,
    /// ignoring case, or from number text. Primitives and strings go through Convert.ChangeType, so
    /// JSON 3 becomes 3.0 for a double. Any other type is built with a constructor taking the
    /// value's text, as in new FlpVersion("1.120.5").
    /// </summary>
    private static object Convert(object value, Type type)
    {
      if (value == null || type.IsInstanceOfType(value))
        return value;
      if (type.IsEnum)
        return Enum.Parse(type, value.ToString(), true);
      if (type.IsPrimitive || type == typeof(string))
        return System.Convert.ChangeType(value, type);
      return Activator.CreateInstance(type, value.ToString());
    }

    /// <summary>Splits "arg arg…" into its JSON literals and reads each.</summary>
    private static List<object> ParseArguments(string text)
    {
      var arguments = new List<object>();
      for (int i = 0; i < text.Length; i++)
      {
        if (char.IsWhiteSpace(text[i]))
          continue;
        int start = i, depth = 0;
        bool inString = false;
        // A literal ends at whitespace only outside strings and brackets, so "a b" [1, 2] null
        // gives three literals. Depth counts { and [ together without matching them, and an
        // unclosed string or bracket takes the rest of the text.
        for (; i < text.Length && (inString || depth > 0 || !char.IsWhiteSpace(text[i])); i++)
        {
          char c = text[i];
          if (inString)
          {
            if (c == '\\') i++;
            else if (c == '"') inString = false;
          }
          else if (c == '"') inString = true;
          else if (c == '{' || c == '[') depth++;
          else if (c == '}' || c == ']') depth--;
        }
        string literal = text.Substring(start, i - start);
        // The word null is read directly. JavaScriptSerializer turns objects into dictionaries and
        // arrays into object arrays, and throws on text that is not JSON, such as an unquoted
        // word.
        arguments.Add(literal == "null" ? null : new JavaScriptSerializer().DeserializeObject(literal));
      }
      return arguments;
    }

    /// <summary>Runs what the runtime queued on this thread's dispatcher.</summary>
    public static void Pump()
    {
      var frame = new DispatcherFrame();
      // Because this item is queued at Background, everything already queued at higher priority or
      // earlier at Background runs first. So does anything those items queue at higher priority;
      // work at the idle priorities stays queued.
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
      Dispatcher.PushFrame(frame);
    }
  }

  /// <summary>The runtime's active connection is the host's active and primary one.</summary>
  public class ConnectionService : IConnectionService
  {
    public Connection ActiveConnection => FioriRuntime.Instance.ActiveConnection();
    /// <summary>
    /// Read anew on each access; it is null when no connection is active or the active one is not
    /// an IPrimaryConnection.
    /// </summary>
    public IPrimaryConnection PrimaryConnection => FioriRuntime.Instance.ActiveConnection() as IPrimaryConnection;
  }

  public class RuntimeContent : IRuntimeContent
  {
    public void CannotResolveIntent(string intent) => HostCalls.Add(nameof(CannotResolveIntent), intent);

    /// <summary>Keeps the version the page reported on the active connection.</summary>
    public void GetFlpVersion(string version)
    {
      if (FioriRuntime.Instance.ActiveConnection() is FioriConnection connection)
        connection.FlpVersion = new FlpVersion(version);
    }
  }
}
