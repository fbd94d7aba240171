// Stand-in of the host program's framework: the runtime and connection types a runtime plug-in
// derives from, and the nodes it hands the host for navigation.
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.api
{
  public interface ILandscapeItem
  {
    string Name { get; set; }
    string GUID { get; }
  }

  public enum LogonTicketType { None, WeblogonAvailable, MatchingTicketInCookieStore, ReentranceTicketAvailable }
}

namespace com.sap.nw.nwbc.model.api.runtime
{
  using com.sap.nw.nwbc.model.api;

  public abstract class Runtime
  {
    public abstract string Name { get; }
    public abstract List<Connection> Connections { get; }
    public abstract IRuntimeEvents GetFoundationEvents();
    public abstract List<Connection> LoadConnections();
    public abstract Connection ActiveConnection();
  }

  /// <summary>The host's handler of runtime events; nothing in this runtime raises one.</summary>
  public interface IRuntimeEvents { }

  public enum ConnectionState { Default, Loaded, Connecting }

  public enum ConnectionType { Fiori }

  public class ConnectionStatus
  {
    public ConnectionState State { get; private set; }

    public static ConnectionStatus Default(ConnectionState state) => new ConnectionStatus { State = state };
  }

  public class CanvasWindowId
  {
    public CanvasWindowId(int number) { Number = number; }

    public int Number { get; }

    public override string ToString() => "window " + Number;
  }

  public abstract class PrimaryConnection : Connection, IPrimaryConnection
  {
    protected PrimaryConnection(string name, Runtime runtime, ILandscapeItem landscapeService)
      : base(name, runtime, landscapeService) { }

    /// <summary>Connections to further systems opened through this one; a Fiori connection opens none.</summary>
    public List<Connection> SecondaryConnections { get; } = new List<Connection>();

    public Connection GetSecondaryConnectionBySystemId(string systemId) =>
      SecondaryConnections.FirstOrDefault(c => c.SystemId == systemId);
  }
}

namespace com.sap.nw.nwbc.model.node
{
  [System.Flags]
  public enum CanvasAppType
  {
    CANVAS_APP_TYPE_SAP_GUI = 1,
    CANVAS_APP_TYPE_CANVAS_INSTANCE_0_PAGE = 2,
    CANVAS_APP_TYPE_INTERNAL_IFRAME = 4
  }

  public class MutableNode : Node
  {
    public MutableNode(Connection connection, string title, string id, string url, CanvasAppType appType, string flpUrl = null)
      : base(connection, url)
    {
      Title = title;
      Id = id;
      AppType = appType;
      FlpUrl = flpUrl;
    }

    public string Title { get; }
    public string Id { get; }
    public CanvasAppType AppType { get; }
    public string FlpUrl { get; }

    public override string ToString() => "\"" + Title + "\" " + Id + " " + Url + " [" + AppType + "]" + (FlpUrl != null && FlpUrl != "" ? " flp=" + FlpUrl : "");
  }

  public class NavigationContext
  {
    public NavigationContext(MutableNode node) { Node = node; }

    public MutableNode Node { get; }
    public LsapiNavMode NavigationMode { get; set; }
    public string TabId { get; set; }
    public SessionId CallingSessionId { get; set; }
    public bool ShowNextToCurrentTab { get; set; }
    public bool AutoOpenJoule { get; set; }

    public override string ToString() =>
      Node + " mode=" + NavigationMode + " tab=" + TabId + " callingSession=" + CallingSessionId
      + " nextToCurrentTab=" + ShowNextToCurrentTab + " autoOpenJoule=" + AutoOpenJoule;
  }
}
