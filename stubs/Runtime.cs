// Stand-in of the host program's framework: connections, sessions, nodes, navigation and the
// services that the host hands the runtime.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using com.sap.nw.nwbc.browser_com.implementation.cookies;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.configuration;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.windowexternal.api;

namespace com.sap.nw.nwbc.model.runtime
{
  public abstract class Connection
  {
    private readonly string _name;

    protected Connection(string name, Runtime runtime, ILandscapeItem landscapeService)
    {
      _name = name;
      Runtime = runtime;
      LandscapeService = landscapeService;
    }

    public string Name => LandscapeService?.Name ?? _name;
    public Runtime Runtime { get; }
    public ILandscapeItem LandscapeService { get; }
    public ConnectionStatus Status { get; set; }
    public ConnectionType Type { get; set; }
    public InternalCookieStore CookieStore { get; set; }
    public BackendInfo Backend { get; } = new BackendInfo();
    public string CurrentUser => (LandscapeService as LandscapeService)?.User;

    public abstract string Url { get; set; }
    public abstract string Language { get; }
    public abstract string SystemId { get; }
    public abstract string Client { get; set; }
    public abstract bool CreatedByAdmin { get; }

    public abstract void Connect(CanvasWindowId windowId);
    public abstract Session CreateSession(Node node);
    public abstract IEnumerable<Cookie> GetCookies(string url);
    public abstract IEnumerable<Cookie> GetCookies(string url, string cookieName);
    public abstract void ClearAll();

    public virtual void Shutdown() => SetStatus(ConnectionState.Default);

    public void SetStatus(ConnectionState state) => Status = ConnectionStatus.Default(state);

    protected void FireUICallBackLogonFinished(CanvasWindowId windowId) =>
      RuntimeServices.UiCallbacks?.LogonFinished(Name, windowId);
  }

  public interface IPrimaryConnection
  {
    Connection GetSecondaryConnectionBySystemId(string systemId);
  }

  public enum SystemInfoParamT { Host }

  /// <summary>System parameters that the backend reported for a connection.</summary>
  public class BackendInfo
  {
    public Dictionary<SystemInfoParamT, string> SysParams { get; } = new Dictionary<SystemInfoParamT, string>();

    public string GetSysParamValue(SystemInfoParamT param) => SysParams.TryGetValue(param, out var value) ? value : null;
  }

  public class Node
  {
    public Node(Connection connection, string url)
    {
      Connection = connection;
      Url = url;
    }

    public Connection Connection { get; }
    public string Url { get; }
  }

  public class SessionId
  {
    private readonly string _value;

    public SessionId(string value) { _value = value; }

    public override string ToString() => _value;
  }

  /// <summary>Calls a function in the page: on the given object, or globally when it is null.</summary>
  public delegate object ScriptExecutor(object target, string functionName, object[] arguments);

  public class Session
  {
    private static int _lastId;

    public Session(Node node)
    {
      Node = node;
      Id = new SessionId(Interlocked.Increment(ref _lastId).ToString());
    }

    public Node Node { get; }
    public Connection Connection => Node?.Connection;
    public SessionId Id { get; }
    public ScriptExecutor ScriptExecutor { get; set; }
  }

  public interface IWindowExternal : IDisposable
  {
    IEpcmApi getPrivateEpcm();
    IManageTabByScriptAPI ManageTabByScriptAPI { get; }
    IJsConsole console { get; }
  }

  /// <summary>A launchpad version such as "1.120.5".</summary>
  public class FlpVersion
  {
    public FlpVersion(string version)
    {
      int[] parts = (version ?? "").Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
      Major = parts.ElementAtOrDefault(0);
      Minor = parts.ElementAtOrDefault(1);
      Patch = parts.ElementAtOrDefault(2);
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    public override string ToString() => Major + "." + Minor + "." + Patch;
  }

  public enum EpcmNavMode { inPlace = 0, exPlace = 1, ExplicitWindow = 2, EmbeddedInFLP = 3 }

  public enum LsapiNavMode { InPlace, ExPlace }

  public static class EpcmNavModeExtensions
  {
    /// <summary>Reads a mode given by number or by name; anything else gives the mode it is called on.</summary>
    public static EpcmNavMode Parse(this EpcmNavMode defaultMode, object mode)
    {
      string text = mode?.ToString();
      if (int.TryParse(text, out int number))
        return Enum.IsDefined(typeof(EpcmNavMode), number) ? (EpcmNavMode)number : defaultMode;
      return Enum.TryParse(text, true, out EpcmNavMode parsed) ? parsed : defaultMode;
    }

    public static LsapiNavMode ToLsapiNavMode(this EpcmNavMode mode) =>
      mode == EpcmNavMode.inPlace || mode == EpcmNavMode.EmbeddedInFLP ? LsapiNavMode.InPlace : LsapiNavMode.ExPlace;
  }

  public interface IConnectionService
  {
    Connection ActiveConnection { get; }
    IPrimaryConnection PrimaryConnection { get; }
  }

  public interface IFioriService
  {
    FlpVersion CurrentFlpVersion { get; }
    string CurrentUserIdScript { get; }
    string FlpVersionScript { get; }
    string GetResolveIntentScript(EpcmNavMode mode, string intent, FlpVersion flpVersion, SessionId id);
  }

  public interface IRuntimeContent
  {
    void CannotResolveIntent(string intent);
    void GetFlpVersion(string version);
  }

  public static class RuntimeServices
  {
    public static UiCallbacks UiCallbacks { get; set; }
    public static IRuntimeContent RuntimeContent { get; set; }
    public static IFioriTestPageService FioriTestPage { get; set; }
    public static IConnectionService Connections { get; set; }
  }

  /// <summary>
  /// The host's UI: records each call in HostCalls. It keeps a table of the tabs that navigation
  /// opened, the one opened or selected last being active.
  /// </summary>
  public class UiCallbacks
  {
    private readonly List<string> _tabs = new List<string>();
    private string _activeTab;

    public void LogonFinished(string connectionName, CanvasWindowId windowId) => HostCalls.Add(nameof(LogonFinished), connectionName, windowId);
    public void ApplyFlpUser(string user) => HostCalls.Add(nameof(ApplyFlpUser), user);
    public void ApplyFlpTheme(string theme, string tabId) => HostCalls.Add(nameof(ApplyFlpTheme), theme, tabId);
    public void ApplyFlpCustomLogo(string logo, string tabId, string theme) => HostCalls.Add(nameof(ApplyFlpCustomLogo), logo, tabId, theme);
    public void ApplyFlpLanguage(string language, string tabId) => HostCalls.Add(nameof(ApplyFlpLanguage), language, tabId);
    public void NotifyFlpReady(string tabId) => HostCalls.Add(nameof(NotifyFlpReady), tabId);
    public void FlpPostLogonScripting(string tabId) => HostCalls.Add(nameof(FlpPostLogonScripting), tabId);
    public void OnFlpThemeChanged() => HostCalls.Add(nameof(OnFlpThemeChanged));
    public void OnFlpHashChanged(string newHash, string oldHash) => HostCalls.Add(nameof(OnFlpHashChanged), newHash, oldHash);
    public void LogOffInUi(string logOffUrl) => HostCalls.Add(nameof(LogOffInUi), logOffUrl);
    public void ResolveStartupIntent(string intent) => HostCalls.Add(nameof(ResolveStartupIntent), intent);

    public void NavigateInUi(NavigationContext context)
    {
      HostCalls.Add(nameof(NavigateInUi), context);
      if (context.TabId != null)
      {
        _tabs.Add(context.TabId);
        _activeTab = context.TabId;
      }
    }

    public void CloseTab(string tabId)
    {
      HostCalls.Add(nameof(CloseTab), tabId);
      _tabs.Remove(tabId);
    }

    public void SelectTab(string tabId)
    {
      HostCalls.Add(nameof(SelectTab), tabId);
      if (_tabs.Contains(tabId))
        _activeTab = tabId;
    }

    public string GetTabStatus(string tabId)
    {
      HostCalls.Add(nameof(GetTabStatus), tabId);
      return !_tabs.Contains(tabId) ? "not_found" : tabId == _activeTab ? "active" : "inactive";
    }
  }
}

namespace com.sap.nw.nwbc.model.configuration
{
  public interface IFioriTestPageService
  {
    void FireTestPageResultReturned(object result);
  }

  public interface IJouleService { }
}
