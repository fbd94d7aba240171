// Stand-in of the host program's framework: the configuration (values the host sets, the
// service events it raises), the service landscape, the command line and the text table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.remoting.implementation;

namespace com.sap.nw.nwbc.config
{
  public enum CfgEnums
  {
    RTP_JOULE_ENABLED,
    RTP_JOULE_URL,
    RTP_JOULE_BOT_NAME,
    FLP_STARTUP_FORCE_NAVIGATE,
    FLP_URLPATTERN_NAVIGATE_INSANCE_0,
    BLOCK_PERSONALIZATION
  }

  /// <summary>Single values by key, as the host set them; read back converted to the type asked for.</summary>
  public class ConfigurationAccessor<TKey>
  {
    private readonly Dictionary<TKey, object> _values = new Dictionary<TKey, object>();

    public void SetSinglePropertyValue(TKey key, object value) => _values[key] = value;

    public T GetSinglePropertyValue<T>(TKey key) => (T)GetSinglePropertyValue(key, typeof(T), default(T));

    public object GetSinglePropertyValue(TKey key, object defaultValue) =>
      GetSinglePropertyValue(key, defaultValue.GetType(), defaultValue);

    private object GetSinglePropertyValue(TKey key, Type type, object defaultValue) =>
      _values.TryGetValue(key, out object value) && value != null
        ? Convert.ChangeType(value, type, CultureInfo.InvariantCulture)
        : defaultValue;
  }

  public class NwbcConfiguration : ConfigurationAccessor<CfgEnums>
  {
    public static NwbcConfiguration Instance { get; } = new NwbcConfiguration();

    public event Action<LandscapeService> ServiceAdded;
    public event Action<LandscapeService, string, string> ServiceRenamed;
    public event Action<ConfigurationObject> ServiceDeleted;

    public DialogInterface DialogInterface { get; set; } = new DialogInterface();

    public void RaiseServiceAdded(LandscapeService service) => ServiceAdded?.Invoke(service);
    public void RaiseServiceRenamed(LandscapeService service, string oldName, string newName) => ServiceRenamed?.Invoke(service, oldName, newName);
    public void RaiseServiceDeleted(ConfigurationObject item) => ServiceDeleted?.Invoke(item);
  }

  public static class CfgSingleProperty
  {
    public static T Get<T>(CfgEnums key) => NwbcConfiguration.Instance.GetSinglePropertyValue<T>(key);
  }

  public abstract class ConfigurationObject { }

  public enum MessageIcon { Error }

  /// <summary>The host's message box: records each dialog in HostCalls.</summary>
  public class DialogInterface
  {
    public void Show(string title, string message, MessageIcon icon, bool modal, string okButtonText, string cancelButtonText) =>
      HostCalls.Add("Dialog", title, message, icon);
  }

  public static class CommandLineOptions
  {
    public static SapNwbcUrl SapNwbcUrl { get; set; }
    public static string Password { get; set; }
  }
}

namespace com.sap.nw.nwbc.config.ServiceLandscape
{
  public class LandscapeService : ConfigurationObject, ILandscapeItem
  {
    public string Name { get; set; }
    public string GUID { get; } = Guid.NewGuid().ToString();
    public string User { get; set; }
    public bool ToBeSaved { get; set; } = true;
    public bool IsInvisible { get; set; }
  }

  public class LandscapeServiceFiori : LandscapeService
  {
    public string Url { get; set; }
    public string Client { get; set; }
    public string Language { get; set; }
    public string SystemID { get; set; }
    public string Description { get; set; }
    public string AppServer { get; set; }
    public sapgui_com.api.FlpSapGuiTypeID SapGuiType { get; set; } = sapgui_com.api.FlpSapGuiTypeID.UNKNOWN;
  }

  public class MessageServer
  {
    public string Name { get; set; }
    public string Host { get; set; }
    public string Port { get; set; }
  }

  public class WorkspaceNode
  {
    public List<LandscapeService> Children { get; } = new List<LandscapeService>();

    public void AddChildItem(LandscapeService item, bool atEnd)
    {
      if (atEnd)
        Children.Add(item);
      else
        Children.Insert(0, item);
    }
  }

  /// <summary>The user's own services, in workspaces.</summary>
  public class LandscapeLocal
  {
    public static LandscapeLocal Instance { get; } = new LandscapeLocal();

    public List<WorkspaceNode> Workspaces { get; } = new List<WorkspaceNode>();

    public WorkspaceNode GetOrCreateDefaultWorkspace()
    {
      if (Workspaces.Count == 0)
        Workspaces.Add(new WorkspaceNode());
      return Workspaces[0];
    }
  }

  /// <summary>The services an administrator provides.</summary>
  public class LandscapeGlobal
  {
    public static LandscapeGlobal Instance { get; } = new LandscapeGlobal();

    public List<LandscapeService> Services { get; } = new List<LandscapeService>();

    public LandscapeService GetServiceById(string guid) => Services.FirstOrDefault(s => s.GUID == guid);
  }

  /// <summary>The local and the global landscape together, and the message servers they know.</summary>
  public class Landscape
  {
    public static Landscape Instance { get; } = new Landscape();

    public List<MessageServer> MessageServers { get; } = new List<MessageServer>();

    public List<T> GetServices<T>() where T : LandscapeService =>
      LandscapeLocal.Instance.Workspaces.SelectMany(w => w.Children)
        .Concat(LandscapeGlobal.Instance.Services).OfType<T>().ToList();

    public MessageServer GetMessageServerByName(string name) =>
      MessageServers.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
  }
}

namespace com.sap.nw.nwbc.translation.api
{
  public enum NwbcTextID { SH_OK_BUTTON, SH_JOULE_URL_NOT_HTTPS_TITLE, SH_JOULE_URL_NOT_HTTPS }

  /// <summary>The host's text table is not here: a text is its id, followed by its arguments.</summary>
  public static class Translation
  {
    public static string Get(NwbcTextID id, params object[] arguments) =>
      arguments.Length == 0 ? id.ToString() : id + ": " + string.Join(", ", arguments);
  }
}
