// Stand-in of the host program's framework: the launchpad URL of the command line, HTTP requests,
// the reentrance-ticket answer, SAP GUI URLs and the cookie store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.remoting.implementation
{
  /// <summary>The launchpad URL given on the command line: sap-user, sap-language, sap-client and the #intent.</summary>
  public class SapNwbcUrl
  {
    public SapNwbcUrl(string url)
    {
      CompleteUrl = url;
      User = Parameter(url, "sap-user");
      Language = Parameter(url, "sap-language");
      AbapClient = Parameter(url, "sap-client");
      int hash = url.IndexOf('#');
      Intent = hash < 0 ? "" : url.Substring(hash);
    }

    public string CompleteUrl { get; }
    public string User { get; }
    public string Language { get; }
    public string AbapClient { get; }
    public string Intent { get; set; }

    internal static string Parameter(string url, string name) => WebUtility.UrlDecode(BaseUrlUtil.GetUrlParameterValue(url, name));
  }

  public class HttpResponseData : IDisposable
  {
    public bool IsSuccessful { get; set; }
    public string ContentString { get; set; }

    public void Dispose() { }
  }

  public static class WebUtil
  {
    /// <summary>Sends the request and reads the answer; a status other than 2xx or no answer is unsuccessful.</summary>
    public static HttpResponseData SendHttpRequest(string url, Runtime runtime, string method, bool withCredentials,
      string body, bool allowAutoRedirect, int timeoutMilliseconds, bool silent)
    {
      var request = (HttpWebRequest)WebRequest.Create(url);
      request.Method = method;
      request.AllowAutoRedirect = allowAutoRedirect;
      request.Timeout = timeoutMilliseconds;
      try
      {
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
          return new HttpResponseData { IsSuccessful = (int)response.StatusCode / 100 == 2, ContentString = reader.ReadToEnd() };
        }
      }
      catch (WebException)
      {
        return new HttpResponseData { IsSuccessful = false };
      }
    }
  }

  public static class RuntimeUtil
  {
    /// <summary>The host opens the transaction view in SAP GUI; recorded in HostCalls.</summary>
    public static void ResolvePortalSapGuiTarget(MutableNode node, Connection connection, bool inFlp, string tabId) =>
      HostCalls.Add(nameof(ResolvePortalSapGuiTarget), node, tabId);
  }
}

namespace com.sap.nw.nwbc.httpruntime.ticketissuer
{
  /// <summary>
  /// The TicketIssuer's answer: lines "name=value"; the line "ReentranceTicket=..." holds the ticket.
  /// </summary>
  public class TicketIssuerResponse
  {
    public SecureString ReentranceTicket { get; private set; }

    public static TicketIssuerResponse Parse(string content)
    {
      string line = (content ?? "").Split('\n').Select(l => l.Trim())
        .FirstOrDefault(l => l.StartsWith("ReentranceTicket=", StringComparison.OrdinalIgnoreCase));
      return new TicketIssuerResponse { ReentranceTicket = line?.Substring("ReentranceTicket=".Length).AsSecureString() };
    }
  }
}

namespace com.sap.nw.nwbc.sapgui_com.api
{
  using com.sap.nw.nwbc.remoting.implementation;

  public enum FlpSapGuiTypeID { UNKNOWN, NATIVE_WEBGUI, WEB_DYNPRO_GUI }

  /// <summary>Single sign-on to SAP GUI through a logon ticket.</summary>
  public interface ISapGuiSso2 { }

  /// <summary>
  /// A URL that starts SAP GUI. Host and port come from the URL itself; transaction, system id,
  /// message server, service, connect string and xapp state from the parameters ~transaction,
  /// ~sysid, ~messageserver, ~service, ~connectstring and sap-xapp-state.
  /// </summary>
  public class SapguiUrl
  {
    public SapguiUrl(string url)
    {
      Url = url;
      if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
      {
        Host = uri.Host;
        Port = uri.Port.ToString();
      }
      Transaction = SapNwbcUrl.Parameter(url, "~transaction");
      SystemId = SapNwbcUrl.Parameter(url, "~sysid");
      MessageServer = SapNwbcUrl.Parameter(url, "~messageserver");
      Service = SapNwbcUrl.Parameter(url, "~service");
      ConnectString = SapNwbcUrl.Parameter(url, "~connectstring");
      XappState = SapNwbcUrl.Parameter(url, "sap-xapp-state");
    }

    public string Url { get; }
    public string Host { get; }
    public string Port { get; }
    public string Transaction { get; }
    public string SystemId { get; }
    public string MessageServer { get; }
    public string Service { get; }
    public string ConnectString { get; }
    public string XappState { get; set; }
  }

  /// <summary>What a server answered when a logon ticket was asked for, remembered per host.</summary>
  public class HostData
  {
    public string Host { get; set; }
    public bool MatchingLogonTicketInCookieStore { get; set; }
    public bool SupportsReentranceTicket { get; set; }

    public override string ToString() =>
      "Host " + Host + ": ticket in cookie store " + MatchingLogonTicketInCookieStore + ", reentrance ticket " + SupportsReentranceTicket;
  }

  public class HostDataList
  {
    private readonly List<HostData> _hosts = new List<HostData>();

    public HostData Find(SapguiUrl url) =>
      _hosts.FirstOrDefault(h => string.Equals(h.Host, url.Host, StringComparison.OrdinalIgnoreCase));

    public HostData AddNew(SapguiUrl url)
    {
      var hostData = new HostData { Host = url.Host };
      _hosts.Add(hostData);
      return hostData;
    }
  }

  /// <summary>SAP GUI is a program of its own: the environment variable SAPGUI_DIR names its folder; unset, it is not installed.</summary>
  public static class SapguiEnvironment
  {
    public static string SapguiServerExePath
    {
      get
      {
        string folder = Environment.GetEnvironmentVariable("SAPGUI_DIR");
        return folder.IsSet() ? Path.Combine(Path.GetFullPath(folder), "sapgui.exe") : null;
      }
    }
  }

  public static class SapGuiUtil
  {
    public static bool IsRequiredSapguiVersionInstalled =>
      SapguiEnvironment.SapguiServerExePath != null && Directory.Exists(Path.GetDirectoryName(SapguiEnvironment.SapguiServerExePath));
  }
}

namespace com.sap.nw.nwbc.browser_com.implementation.cookies
{
  /// <summary>The browser's cookies, kept in a System.Net cookie container.</summary>
  public class InternalCookieStore : CookieContainer
  {
    public IEnumerable<Cookie> GetCookiesForUrl(Uri url) => GetCookies(url).Cast<Cookie>().ToList();

    public IEnumerable<Cookie> GetNamedCookiesForUrl(Uri url, string name) => GetCookiesForUrl(url).Where(c => c.Name == name).ToList();
  }

  public class CookieHandler
  {
    public static CookieHandler Instance { get; } = new CookieHandler();

    private readonly InternalCookieStore _store = new InternalCookieStore();

    public InternalCookieStore GetInternalCookieStore() => _store;
  }
}

namespace com.sap.nw.nwbc.uiutil.implementation
{
  public static class BcUtility
  {
    /// <summary>Lets every cookie of the connection's URL expire.</summary>
    public static void InvalidateAllCookies(Connection connection)
    {
      if (connection.Url == null)
        return;
      foreach (Cookie cookie in connection.GetCookies(connection.Url))
        cookie.Expired = true;
    }
  }
}
