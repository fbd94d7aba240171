/*
 * Checks how the runtime turns landscape services into launchpad connections, and how a connection
 * logs on, keeps cookies and gets GUI logon tickets. Connections live on the shared
 * FioriRuntime.Instance, services live in the global and local landscape singletons, and host
 * calls and log lines live in static lists, so every test sees what earlier tests left behind. The
 * assembly attribute below turns off parallel runs so that two tests never fill these shared lists
 * at the same time. Most tests start a test host, which creates a temporary connection from
 * command-line style arguments.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util.trace;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class ConnectionTests
  {
    /// <summary>
    /// Builds a connection on the shared runtime singleton, so connecting it changes the runtime's
    /// current connection.
    /// </summary>
    private static FioriConnection NewConnection(LandscapeServiceFiori service) =>
      new FioriConnection(FioriRuntime.Instance, ConnectionState.Default, ConnectionType.Fiori, service);

    [Fact]
    public void LoadConnections_MakesOneConnectionPerFioriService()
    {
      var fiori = new LandscapeServiceFiori { Name = "GLOBAL1" };
      var other = new LandscapeService { Name = "OTHER1" };
      LandscapeGlobal.Instance.Services.AddRange(new[] { fiori, other });

      var connections = FioriRuntime.Instance.LoadConnections();

      // Single takes a predicate because the global list may already hold services from earlier
      // tests.
      Assert.Single(connections, c => c.LandscapeService == fiori);
      Assert.DoesNotContain(connections, c => c.LandscapeService == other);
      // Connections made from the global landscape count as created by an administrator.
      Assert.True(connections.Single(c => c.LandscapeService == fiori).CreatedByAdmin);
    }

    [Fact]
    public void ServicesAddedRenamedAndDeleted_UpdateTheConnections()
    {
      TestHost.Start();
      var service = new LandscapeServiceFiori { Name = "ADDED" };

      // Raising the configuration events updates the runtime's list directly: adding a service
      // makes one connection, renaming it changes the connection's name, and deleting it removes
      // the connection.
      NwbcConfiguration.Instance.RaiseServiceAdded(service);
      Assert.Single(FioriRuntime.Instance.Connections, c => c.LandscapeService == service);

      NwbcConfiguration.Instance.RaiseServiceRenamed(service, "ADDED", "RENAMED");
      Assert.Equal("RENAMED", FioriRuntime.Instance.Connections.Single(c => c.LandscapeService == service).Name);

      NwbcConfiguration.Instance.RaiseServiceDeleted(service);
      Assert.DoesNotContain(FioriRuntime.Instance.Connections, c => c.LandscapeService == service);
    }

    [Fact]
    public void ServiceNamedBeforeTheListIsLoaded_GetsOneConnection()
    {
      // This is a fresh runtime with no loaded list, and a rename from null creates the connection
      // instead of failing to find one.
      var runtime = new FioriRuntime();
      var service = new LandscapeServiceFiori();

      runtime.EvServiceRenamed(service, null, "NAMED");

      Assert.Equal("NAMED", runtime.Connections.Single(c => c.LandscapeService == service).Name);
    }

    [Fact]
    public void CreateTemporaryConnection_AddsAnInvisibleUnsavedServiceToTheDefaultWorkspace()
    {
      var host = TestHost.Start();

      var service = (LandscapeServiceFiori)host.Connection.LandscapeService;
      Assert.Contains(service, LandscapeLocal.Instance.GetOrCreateDefaultWorkspace().Children);
      Assert.True(service.IsInvisible);
      Assert.False(service.ToBeSaved);
      // The temporary service's URL, user, language and client come from the arguments given to
      // TestHost.Start.
      Assert.Equal(("https://flp.example/sap/bc/ui2/flp", "ALICE", "EN", "100"), (service.Url, service.User, service.Language, service.Client));
      Assert.True(host.Connection._isTemporaryConnection);
      Assert.Contains(host.Connection, FioriRuntime.Instance.Connections);
      // Unlike loaded connections, a temporary connection is not marked as created by an
      // administrator.
      Assert.False(host.Connection.CreatedByAdmin);
    }

    [Fact]
    public void Connect_BuildsLaunchpadUrlAndBecomesCurrentConnection()
    {
      var service = new LandscapeServiceFiori
      {
        Name = "QX1", Url = "https://flp.example/sap/bc/ui2/flp", Client = "100", Language = "EN", User = "ALICE"
      };
      var connection = NewConnection(service);
      // The list is cleared so that Single below sees only the logon call from this Connect.
      HostCalls.Calls.Clear();

      connection.Connect(new CanvasWindowId(1));

      // Client, language and user are appended after the service URL as sap-client, sap-language
      // and sap-user, in that order.
      Assert.Equal("https://flp.example/sap/bc/ui2/flp?sap-client=100&sap-language=EN&sap-user=ALICE", connection.Url);
      Assert.Same(connection, FioriRuntime.Instance.CurrentConnection);
      Assert.Equal("LogonFinished(\"QX1\", window 1)", HostCalls.Calls.Single());
      Assert.NotNull(connection.JouleBridge);
      Assert.NotNull(connection.CookieStore);
    }

    [Fact]
    public void Connect_TakesUserAndPasswordFromTheCommandLine_AndLogsNoPassword()
    {
      // The user comes from the sap-user parameter of the command-line URL and the password from
      // the password argument. Both are added to a service URL that has neither.
      var host = TestHost.Start("https://flp.example/sap/bc/ui2/flp?sap-user=BOB", "password=secret");
      var connection = NewConnection(new LandscapeServiceFiori { Name = "QX2", Url = "https://flp.example/flp" });

      connection.Connect(new CanvasWindowId(1));

      Assert.Equal("https://flp.example/flp?sap-user=BOB&sap-password=secret", connection.Url);
      string logged = Log.Lines.Last(l => l.Contains("Connect to system"));
      // The logged URL ends right after the user, so sap-password is removed before logging.
      Assert.EndsWith("https://flp.example/flp?sap-user=BOB", logged);
    }

    [Fact]
    public void ShutdownInvalidatesCookies_AndClearAllDropsUrlAndClient()
    {
      var host = TestHost.Start();
      host.Connection.CookieStore.Add(new Uri("https://flp.example/"), new Cookie("SAP_SESSIONID", "s1", "/"));
      Assert.Single(host.Connection.GetCookies(host.Connection.Url));
      host.Connection.Client = "200";

      // Shutdown empties the cookies. ClearAll then resets the URL to the service URL without a
      // query and the client from the changed 200 back to 100.
      host.Connection.Shutdown();
      host.Connection.ClearAll();

      Assert.Empty(host.Connection.GetCookies("https://flp.example/"));
      Assert.Equal("https://flp.example/sap/bc/ui2/flp", host.Connection.Url);
      Assert.Equal("100", host.Connection.Client);
    }

    [Fact]
    public void GetSapguiLogonTicket_TakesTheSso2CookieFirst()
    {
      var host = TestHost.Start();
      host.Connection.CookieStore.Add(new Uri("https://gui.example/"), new Cookie("MYSAPSSO2", "ticket1", "/"));

      // A MYSAPSSO2 cookie for the GUI's host is taken as the ticket without asking any server;
      // TestHost.Plain reads the secure string back.
      var result = host.Connection.GetSapguiLogonTicket(new SapguiUrl("https://gui.example/sap/bc/gui"), "100", "QX1", out var ticket);

      Assert.Equal(LogonTicketType.MatchingTicketInCookieStore, result);
      Assert.Equal("ticket1", TestHost.Plain(ticket));
      Assert.Equal("ticket1", TestHost.Plain(host.Connection.GetSso2Cookie("https://gui.example/x")));
    }

    [Fact]
    public void GetSapguiLogonTicket_AsksTheTicketIssuer_AndRemembersAHostWithoutTicket()
    {
      var host = TestHost.Start();
      int port = TestHost.ClosedPort();
      var listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      string requested = null;
      int requests = 0;
      // Serves the ticket issuer on a local port. Only a request with sap-client=100 gets status
      // 200 and a body with a reentrance ticket; any other request gets 404. GetContext throws
      // once the listener is closed in finally, which ends the loop.
      var server = new Thread(() =>
      {
        while (true)
        {
          HttpListenerContext context;
          try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
          requests++;
          requested = context.Request.Url.PathAndQuery;
          bool issue = context.Request.Url.Query.Contains("sap-client=100");
          context.Response.StatusCode = issue ? 200 : 404;
          byte[] body = System.Text.Encoding.UTF8.GetBytes("Status=ok\nReentranceTicket=reentrance1\n");
          if (issue) context.Response.OutputStream.Write(body, 0, body.Length);
          context.Response.Close();
        }
      }) { IsBackground = true };
      server.Start();
      try
      {
        var sapguiUrl = new SapguiUrl("http://127.0.0.1:" + port + "/sap/bc/gui?~transaction=SE80");

        var issued = host.Connection.GetSapguiLogonTicket(sapguiUrl, "100", "QX1", out var ticket);
        Assert.Equal(LogonTicketType.ReentranceTicketAvailable, issued);
        Assert.Equal("reentrance1", TestHost.Plain(ticket));
        // The ticket is requested at the TicketIssuer path, with the client as a query parameter.
        Assert.Equal("/sap/bc/nwbc/TicketIssuer?required_abap_runtime_version=3.1.0&sap-client=100", requested);

        var other = TestHost.Start();
        // A second host asking for client 200 gets a 404, so there is no ticket and the out value
        // is null.
        Assert.Equal(LogonTicketType.None, other.Connection.GetSapguiLogonTicket(sapguiUrl, "200", "QX1", out ticket));
        Assert.Null(ticket);
        // Asking the same address again with client 100 now gives None, and the server still
        // counts two requests. So after the 404 the host is remembered as giving no ticket and is
        // not asked again.
        Assert.Equal(LogonTicketType.None, other.Connection.GetSapguiLogonTicket(sapguiUrl, "100", "QX1", out ticket));
        Assert.Equal(2, requests);
      }
      finally
      {
        listener.Close();
      }
    }

    [Fact]
    public void GetSapguiLogonTicket_WithoutServer_GivesNone()
    {
      var host = TestHost.Start();

      // Nothing listens on the closed port, so the failed request gives None rather than an
      // exception.
      var result = host.Connection.GetSapguiLogonTicket(new SapguiUrl("http://127.0.0.1:" + TestHost.ClosedPort() + "/gui"), "100", "QX1", out var ticket);

      Assert.Equal(LogonTicketType.None, result);
      Assert.Null(ticket);
    }
  }
}
