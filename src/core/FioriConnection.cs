/*
 * Represents one connection to a Fiori launchpad system described by a landscape service, and
 * supplies single sign-on tickets for SAP GUI. Most properties read through to the
 * LandscapeServiceFiori, and Url and Client can be overridden locally. Connect builds the logon
 * URL from the landscape URL plus client, language, user and command-line credentials, and stores
 * that URL. It also creates the cookie store and makes this connection the runtime's current one.
 * Ticket lookup checks the cookie store for an SSO2 cookie, then asks the server's ticket issuer
 * for a reentrance ticket, and remembers per host which of these worked so later lookups can skip
 * hosts where neither did.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.browser.util;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.ticketissuer;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.fioriruntime.session;

namespace com.sap.nw.nwbc.fioriruntime.core
{
    /// <summary>
    /// Main Connection class of the Fiori Runtime.
    /// Provides main methods for handling connection
    /// sessions
    /// </summary>
    public class FioriConnection : PrimaryConnection, ISapGuiSso2
    {
        /// <summary>
        /// Set by FioriRuntime.CreateTemporaryConnection for connections built from a URL rather
        /// than from a configured service.
        /// </summary>
        public bool _isTemporaryConnection = false;
        /// <summary>
        /// Overrides the landscape URL once set; Connect writes the full logon URL here, and
        /// ResetURLs or ClearAll clear it again.
        /// </summary>
        private string _url = null;
        /// <summary>
        /// Overrides the landscape client when non-empty; an empty string, as ClearAll sets, makes
        /// Client fall back to the landscape value.
        /// </summary>
        private string _client = null;
        /// <summary>
        /// Per-host record of which ticket kind worked, filled by RememberHostData and consulted by
        /// GetSapguiLogonTicket.
        /// </summary>
        private readonly HostDataList _hostDataList = new HostDataList();


        /// <summary>
        /// The connection takes its name from the landscape service, and its status starts from the
        /// given state.
        /// </summary>
        public FioriConnection(Runtime runtime, ConnectionState state, ConnectionType type, ILandscapeItem landscapeService)
            : base(landscapeService.Name, runtime, landscapeService)
        {
            Status = ConnectionStatus.Default(state);
            Type = type;
        }


        public override string Url
        {
            get
            {
                // An empty override counts as unset, so a blank value never hides the landscape
                // URL.
                if (!string.IsNullOrEmpty(_url))
                {
                    return _url;
                }
                else if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori) LandscapeService).Url;
                }
                return null;
            }
            set { _url = value; }
        }

        /// <summary>
        /// Language, SystemId, Description, ServerName and SapGuiType have no override and give
        /// null, or UNKNOWN, when the service is not a Fiori service.
        /// </summary>
        public override string Language
        {
            get
            {
                if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori)LandscapeService).Language;
                }
                return null;
            }
        }

        public override string SystemId
        {
            get
            {
                if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori) LandscapeService).SystemID;
                }
                return null;
            }
        }


        public override string Client
        {
            get
            {
                if (!string.IsNullOrEmpty(_client))
                {
                    return _client;
                }
                else if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori) LandscapeService).Client;
                }
                return null;    
            }
            set { _client = value; }
        }

        public string Description
        {
            get
            {
                if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori) LandscapeService).Description;
                }
                return null;
            }
        }

        public string ServerName
        {
            get
            {
                if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori)LandscapeService).AppServer;
                }
                return null;
            }
        }

        public FlpSapGuiTypeID SapGuiType
        {
            get
            {
                if (LandscapeService is LandscapeServiceFiori)
                {
                    return ((LandscapeServiceFiori)LandscapeService).SapGuiType;
                }
                return FlpSapGuiTypeID.UNKNOWN;
            }
        }

        public FlpVersion FlpVersion { get; set; }

        public string FlpLocale { get; set; }

        public string FlpParams { get; set; }

        public bool FlpReadyToUse { get; set; }

        /// <summary>
        /// Created anew on each Connect from the final logon URL.
        /// </summary>
        public joule.JouleBridge JouleBridge { get; private set; }

        /// <summary>
        /// Drops the URL that Connect built, so Url comes from the landscape service again.
        /// </summary>
        public void ResetURLs()
        {
            _url = null;
        }

        public override void Connect(CanvasWindowId windowId)
        {
            using (new Footprint())
            {
                SetStatus(ConnectionState.Connecting);
                // Starts from the configured URL rather than the Url property, so each Connect
                // rebuilds the URL instead of extending the one a previous Connect stored.
                var tmpUrl = (LandscapeService is LandscapeServiceFiori)
                    ? ((LandscapeServiceFiori) LandscapeService).Url
                    : null;
                string logUrl = null;
                // Parameters are added or replaced, so an existing sap-client parameter in the
                // configured URL is overwritten by the Client value.
                if (tmpUrl.IsSet())
                {
                    if (Client.IsSet())
                    {
                        BrowserHelper.AddOrReplaceUrlParameter(ref tmpUrl, "sap-client", Client);
                    }
                    if (Language.IsSet())
                    {
                        BrowserHelper.AddOrReplaceUrlParameter(ref tmpUrl, "sap-language", Language);
                    }
                    if (CurrentUser.IsSet())
                    {
                        BrowserHelper.AddOrReplaceUrlParameter(ref tmpUrl, "sap-user", CurrentUser);
                    }
                    // Command-line data only fills gaps: its user is used only when no current
                    // user is set, and a password is added only once some user is known.
                    if (CommandLineOptions.SapNwbcUrl != null)
                    {
                        var user = CurrentUser;
                        if (!user.IsSet())
                        {
                            user = CommandLineOptions.SapNwbcUrl.User;
                            BrowserHelper.AddOrReplaceUrlParameter(ref tmpUrl, "sap-user", user);
                        }
                        if (user.IsSet())
                        {
                            var passwd = CommandLineOptions.Password;
                            if (passwd.IsSet())
                            {
                                // Snapshot taken before the password is appended, so the verbose
                                // log below shows the URL without sap-password.
                                logUrl = tmpUrl;
                                BrowserHelper.AddOrReplaceUrlParameter(ref tmpUrl, "sap-password", passwd);
                            }
                        }
                    }
                }
                _url = tmpUrl;
                JouleBridge = new joule.JouleBridge(_url);
                // Ticket lookups depend on this store; until it is set, GetCookies returns empty
                // lists and GetSso2Cookie returns null.
                CookieStore = browser_com.implementation.cookies.CookieHandler.Instance.GetInternalCookieStore();

                // Makes this connection the one that FioriRuntime.ActiveConnection returns.
                FioriRuntime.Instance.CurrentConnection = this;
                Log.Verbose(new[]{"FioriConnection: Connect to system " + SystemId + " with the following URL: " + (logUrl ?? tmpUrl)});
                // Signals the window only after the URL, the bridge and the cookie store are in
                // place.
                FireUICallBackLogonFinished(windowId);

            }
        }

        public override Session CreateSession(Node node)
        {
            return new SapFioriSession(node);
        }

        public override void Shutdown()
        {
            base.Shutdown();

            // Cookies for this connection are invalidated after the base shutdown has run.
            BcUtility.InvalidateAllCookies(this);
        }

        /// <summary>
        /// Returns the sso2 ticket for a specified url.
        /// If there is already a ticket in the internal
        /// cookie store no request will be sent to the
        /// server
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public SecureString GetSso2Cookie(string url)
        {
            IEnumerable<Cookie> enumerable = GetCookies(url, "MYSAPSSO2");
            if (enumerable != null)
            {
                // Only the first MYSAPSSO2 cookie found for the URL is used; a null or empty
                // result gives null.
                foreach (Cookie cookie in enumerable)
                {
                    return cookie.Value.AsSecureString();
                }
            }
            return null;
        }

        public LogonTicketType GetSapguiLogonTicket(SapguiUrl sgUrl, string client, string system, out SecureString ticket)
        {
            // A known host where neither an SSO2 cookie nor a reentrance ticket worked before gets
            // None straight away, with no cookie lookup or HTTP request.
            var hostData = _hostDataList.Find(sgUrl);
            if (hostData != null
                && !hostData.MatchingLogonTicketInCookieStore
                && !hostData.SupportsReentranceTicket)
            {
                ticket = null;
                return LogonTicketType.None;
            }

            LogonTicketType result = GetSapguiLogonTicketInternal(sgUrl, client, system, true, out ticket);
            // Remember result for faster handling in the future
            if (hostData == null && result != LogonTicketType.WeblogonAvailable)
            {
                // Only the first result per host is stored; later calls for a known host never
                // update its flags.
                RememberHostData(sgUrl, result);
            }
            return result;
        }

        /// <summary>
        /// Tries the SSO2 cookie first and falls back to a reentrance ticket from the server; an
        /// exception while contacting the ticket issuer is logged and gives None.
        /// </summary>
        private LogonTicketType GetSapguiLogonTicketInternal(
            SapguiUrl sgUrl, string client, string system, bool withLoginIfNeeded, out SecureString ticket)
        {
            string url = sgUrl.Url;
            ticket = GetSso2Cookie(url);
            if (ticket != null)
            {
                return LogonTicketType.MatchingTicketInCookieStore;
            }
            try
            {
                SecureString reentranceTicket;
                Uri uri = new Uri(url);
                Uri uriBase = new Uri(uri.Scheme + "://" + uri.Host + ":" + uri.Port + "/sap/bc/nwbc/");
                // The result code is ignored here; only whether a ticket came back matters.
                AbapGetReentranceTicket(uriBase, client, out reentranceTicket);
                if (reentranceTicket.IsSet())
                {
                    ticket = reentranceTicket;
                    return LogonTicketType.ReentranceTicketAvailable;
                }
            }
            catch (Exception exception)
            {
                Log.LogException(exception, "Try to retreive reentrance ticket in fiori connection for url " + url);
            }

            return LogonTicketType.None;
        }

        /// <summary>
        /// Sends a GET to TicketIssuer below the given base, passing the client as sap-client. A
        /// successful response with a reentrance ticket gives TicketReturned, one without gives
        /// LogonNeeded, and an unsuccessful response gives NwbcTicketIssuerNotAvailable with a null
        /// ticket.
        /// </summary>
        private AbapGetAssertionTicketResult AbapGetReentranceTicket(Uri uriBase, string client, out SecureString ticket)
        {
            string url = "TicketIssuer?required_abap_runtime_version=3.1.0&sap-client=" + client;
            // The base ends with a slash, so plain concatenation yields
            // .../sap/bc/nwbc/TicketIssuer?... .
            Uri uri = new Uri(uriBase + url);
            using (var responseData = WebUtil.SendHttpRequest(uri.ToString(), Runtime, "GET", false, null, false, 120000, true))
            {
                if (responseData.IsSuccessful)
                {
                    var response = TicketIssuerResponse.Parse(responseData.ContentString);
                    ticket = response.ReentranceTicket;
                    if (ticket.IsSet())
                    {
                        return AbapGetAssertionTicketResult.TicketReturned;
                    }
                    ticket = null;
                    return AbapGetAssertionTicketResult.LogonNeeded;
                }
            }
            ticket = null;
            return AbapGetAssertionTicketResult.NwbcTicketIssuerNotAvailable;
        }

        private enum AbapGetAssertionTicketResult
        {
            None,
            TicketReturned,
            LogonNeeded,
            NwbcTicketIssuerNotAvailable
        };

        /// <summary>
        /// At most one flag is true; a None result stores both as false, which makes
        /// GetSapguiLogonTicket answer None at once for this host from then on.
        /// </summary>
        private void RememberHostData(SapguiUrl sgUrl, LogonTicketType result)
        {
            Log.Debug("========== New host data ==========");
            HostData hostData = _hostDataList.AddNew(sgUrl);
            hostData.MatchingLogonTicketInCookieStore = (result == LogonTicketType.MatchingTicketInCookieStore);
            hostData.SupportsReentranceTicket = (result == LogonTicketType.ReentranceTicketAvailable);

            Log.Debug(hostData);
            Log.Debug("===================================");
        }

        public override IEnumerable<Cookie> GetCookies(string url)
        {
            // Before Connect sets the cookie store, both overloads return an empty list instead of
            // querying.
            if (CookieStore == null)
            {
                return new List<Cookie>();
            }
            return CookieStore.GetCookiesForUrl(new Uri(url));
        }

        public override IEnumerable<Cookie> GetCookies(string url, string cookieName)
        {
            if (CookieStore == null)
            {
                return new List<Cookie>();
            }
            return CookieStore.GetNamedCookiesForUrl(new Uri(url), cookieName);
        }

        public override void ClearAll()
        {
            // Clears both overrides, so Client and Url read from the landscape service again.
            _client = "";
            _url    = null;
        }

        public override bool CreatedByAdmin
        {
            get
            {
                // A connection counts as admin-created when the global landscape holds a service
                // with the same GUID.
                if (LandscapeGlobal.Instance.GetServiceById(LandscapeService.GUID) != null)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
