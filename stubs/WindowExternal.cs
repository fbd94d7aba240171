// Stand-in of the host program's framework: the window.external object that the page's script
// reaches, its EPCM base, the post body of a navigation and the launchpad helpers.
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.model.windowexternal.api;

namespace com.sap.nw.nwbc.extension_api.datacontext
{
  public interface IDataContext { }
}

namespace com.sap.nw.nwbc.model.windowexternal.api
{
  public interface IManageTabByScriptAPI
  {
    string NavigateInNewTab(string target, object history = null, object targetTitle = null, object context = null, object postBodyObj = null);
    void CloseTab(string tabId);
    void SelectTab(string tabId);
    string GetTabStatus(string tabId);
  }
}

namespace com.sap.nw.nwbc.model.api.windowexternal
{
  public interface IEpcmApi : IDisposable
  {
    WindowExternalAbstract WindowExternal { get; set; }
  }

  public interface ILShapeApi { }

  public interface IInternalApi { }

  public interface IJsConsole { }
}

namespace com.sap.nw.nwbc.model.api.windowexternal.implementation
{
  public abstract class WindowExternalAbstract : IWindowExternal
  {
    protected IDataContext _dataContext;

    public bool Enabled { get; set; }

    public bool IsEnabled() => Enabled;

    public abstract void Dispose();
    public abstract IEpcmApi getPrivateEpcm();
    public abstract Session Session { get; }
    public abstract IEpcmApi epcm { get; }
    public abstract ILShapeApi lsapi { get; }
    public abstract IInternalApi Intapi { get; }
    public abstract IManageTabByScriptAPI ManageTabByScriptAPI { get; }
    public abstract IDataContext DataContext { get; }
    public abstract IJsConsole console { get; }
  }

  public class JsConsole : IJsConsole { }

  /// <summary>The answer of a script call, where the page reports success and result apart.</summary>
  public interface IJavascriptResponse
  {
    bool Success { get; }
    object Result { get; }
  }
}

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
  public static class EpcmApi
  {
    public enum Features { All }
  }

  public class LShapeApi { }

  public class MainLShapeApi : LShapeApi { }

  /// <summary>The EPCM object that the page gets from window.external.getPrivateEpcm().</summary>
  public abstract class MainEpcmApi : IEpcmApi
  {
    private static int _instanceCounter;
    protected readonly int _instanceNumber;
    protected Dispatcher _dispatcher;

    protected MainEpcmApi(LShapeApi helper, EpcmApi.Features features, ScriptExecutor scriptExecutor)
    {
      _instanceNumber = Interlocked.Increment(ref _instanceCounter);
    }

    public WindowExternalAbstract WindowExternal { get; set; }

    public abstract bool doNavigate(string target, object mode0 = null, object winFeatures = null,
      object winName = null, object history = null, object targetTitle = null,
      object context = null, object postBodyObj = null);

    public abstract string getNwbcFeatureBits();

    public virtual void Dispose() => WindowExternal = null;
  }
}

namespace com.sap.nw.nwbc.browser
{
  /// <summary>The post body of a navigation as a URL query, each value escaped.</summary>
  public class Postbody
  {
    public Postbody(string query) { AsStringQuery = query ?? ""; }

    public string AsStringQuery { get; }
    public bool IsEmpty => AsStringQuery.Length == 0;
  }

  public static class JsHelper
  {
    /// <summary>Takes the page's post body: a query string, or an object whose fields become the query's parameters.</summary>
    public static Task<Postbody> GetJsPostBodyForDoNavigate(object postBodyObj, bool keepEmptyValues, ScriptExecutor scriptExecutor)
    {
      string query = postBodyObj is IDictionary fields
        ? string.Join("&", fields.Keys.Cast<object>().Select(k => k + "=" + Uri.EscapeDataString(fields[k]?.ToString() ?? "")))
        : postBodyObj as string;
      return Task.FromResult(new Postbody(query));
    }
  }
}

namespace com.sap.nw.nwbc.nwbcruntime.util
{
  public static class FlpUtil
  {
    /// <summary>Targets that contain this text open as a transaction view in SAP GUI.</summary>
    public const string EpFlpTransactionViewPrefix = "sap-ep-tv:";

    /// <summary>Set by the host when it stopped waiting for the launchpad to report ready.</summary>
    public static bool FlpPollingTimeoutRaised { get; set; }
  }

  public static class NwbcRuntimeUtil
  {
    /// <summary>Gives the connection's page URL without query and fragment, and its scheme, host and port as text.</summary>
    public static Uri GetHostByUrl(Connection connection, ref string host)
    {
      var url = new Uri(connection.Url);
      host = url.GetLeftPart(UriPartial.Authority);
      return new Uri(url.GetLeftPart(UriPartial.Path));
    }
  }
}
