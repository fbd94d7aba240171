/*
 * Exposes a COM-visible object to a hosting launchpad page, so the page can report its readiness,
 * version, user, theme, logo, language, hash changes and log-off to the desktop runtime, and can
 * ask it to navigate or manage tabs. Most calls are forwarded to RuntimeServices callbacks inside
 * a Footprint scope. The page object handed to doEventFlpReady2 is stored and later used with the
 * shared ScriptExecutor to call back into the page for activity, keep-alive, session timeout and
 * an open-state check before navigation. Navigation requests are validated and normalised
 * synchronously, then finished on the dispatcher captured at construction. Both readiness flags
 * are guarded by one lock, and the ready handlers decide when a command-line startup intent is
 * resolved.
 */
using com.sap.nw.nwbc.browser;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.fioriruntime.util;
using com.sap.nw.nwbc.model.api.windowexternal.implementation;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.model.windowexternal.api;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Threading;
namespace com.sap.nw.nwbc.fioriruntime.windowexternal
{
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class FioriEpcmApi : MainEpcmApi
  {
    /// <summary>
    /// The executor given to the constructor; the activity, keep-alive, timeout and open-state
    /// calls into the page are skipped when it is null.
    /// </summary>
    private ScriptExecutor _flpScriptExecutor;
    /// <summary>
    /// Holds the first set tab id; later assignments through TabId are ignored while a value is
    /// held.
    /// </summary>
    private string _tabId;
    /// <summary>
    /// Returned as the default until a value is read from the page; once _isFlpSessionTimeoutSet is
    /// true the page is not asked again.
    /// </summary>
    private int _flpSessionTimeoutMinutes = 5;
    private bool _isFlpSessionTimeoutSet = false;
    /// <summary>
    /// Starts at MinValue, so the first theme call is never throttled.
    /// </summary>
    private DateTime _lastGetUI5ThemeCall = DateTime.MinValue;
    private DateTime _lastGetFlpLogoCall = DateTime.MinValue;
    /// <summary>
    /// _flpReady is set by doEventFlpReady and cleared by ResetFlpReady; _flpReady2 is set by
    /// doEventFlpReady2 and post-logon scripting, and no member of this class clears it. Either
    /// flag counts as ready.
    /// </summary>
    private bool _flpReady = false;
    private bool _flpReady2 = false;
    /// <summary>
    /// Guards both ready flags, so the first-signal check in doEventFlpReady and the read in
    /// GetFlpReady see a consistent pair.
    /// </summary>
    private readonly object _flpReadyEventLockObj = new object();

    /// <summary>
    /// One-shot flag: copied into the next NavigationContext and reset to false right after.
    /// </summary>
    internal bool ShowNextToCurrentTab { get; set; } = false;

    /// <summary>
    /// Static, so every instance shares it; SetIsWorkZone can only switch it on.
    /// </summary>
    public static bool IsWorkZone { get; internal set; } = false;

    /// <summary>
    /// Page object received in doEventFlpReady2 and used as the target of script invocations; null
    /// until that event arrives.
    /// </summary>
    private object _flpInterface;
    public void NotifyUserActive()
    {
      using (new Footprint())
      {
        // The result of Invoke is discarded, so nothing that happens inside the page is observed
        // here.
        if (_flpScriptExecutor != null)
          _flpScriptExecutor.Invoke(_flpInterface, "notifyUserActivity", null);
      }
    }

    /// <summary>
    /// Returns true only when the page answers with a successful response whose result converts to
    /// true; a missing executor, a null result, an unsuccessful or non-response answer, or any
    /// exception gives false, and exceptions are logged.
    /// </summary>
    public async Task<bool> IsAnyAppKeptAlive()
    {
      using (new Footprint())
      {
        if (_flpScriptExecutor != null)
        {
          try
          {
            // The cast requires Invoke to yield a Task<object>; any other type throws
            // InvalidCastException, which the outer catch logs.
            object returnValue = await (Task<object>)_flpScriptExecutor.Invoke(_flpInterface, "isAnyAppKeptAlive", null);
            if (returnValue == null)
              return false;

            if (returnValue is IJavascriptResponse response && response.Success)
            {
              try
              {
                return Convert.ToBoolean(response.Result);
              }
              catch (Exception ex1)
              {
                Log.LogException(ex1, "Could not obtain FLP isAnyAppKeptAlive value");
              }
            }
          }
          catch (Exception ex)
          {
            Log.LogException(ex, "Could not execute FLP isAnyAppKeptAlive function");
          }
        }
        return false;
      }
    }

    private ManageTabByScriptAPI _manageTabByScriptAPI;

    /// <summary>
    /// This getter returns the session timeout set in FLP in minutes.
    /// In case of an error 5 minutes will be returned as the default value.
    /// </summary>
    /// <returns>Session timeout in minutes.</returns>
    public async Task<int> GetSessionTimeOut()
    {
      // Asks the page only while no value has been stored and the page object is known; otherwise
      // the cached or default minutes are returned at once.
      if (_flpScriptExecutor != null && _flpInterface != null && _isFlpSessionTimeoutSet == false)
      {
        object returnValue = await (Task<object>)_flpScriptExecutor.Invoke(_flpInterface, "getSessionTimeoutMinutes", null);
        if (returnValue == null) return _flpSessionTimeoutMinutes;

        // A successful response carries the minutes in Result; for example a Result of "30" stores
        // 30 and stops further queries.
        if (returnValue is IJavascriptResponse response && response.Success)
        {
          try
          {
            _flpSessionTimeoutMinutes = Convert.ToInt32(response.Result);
            _isFlpSessionTimeoutSet = true;
          }
          catch (Exception ex1)
          {
            Log.LogException(ex1, "Could not obtain FLP session timeout");
          }
        }
        else
        {
          // Any other answer, including an unsuccessful response, is converted directly; if that
          // throws, the error is logged and the previous value, 5 by default, stays.
          try
          {
            _flpSessionTimeoutMinutes = Convert.ToInt32(returnValue);
            _isFlpSessionTimeoutSet = true;
          }
          catch (Exception ex1)
          {
            Log.LogException(ex1, "Could not obtain FLP session timeout");
          }
        }
      }
      return _flpSessionTimeoutMinutes;
    }

    public FioriEpcmApi(LShapeApi helper, EpcmApi.Features features, ScriptExecutor scriptExecutor)
        : base(helper, features, scriptExecutor)
    {
      _flpScriptExecutor = scriptExecutor;
      // Captures the dispatcher of the constructing thread; the asynchronous part of every
      // navigation runs on that thread.
      _dispatcher = Dispatcher.CurrentDispatcher;
    }

    public override string ToString()
    {
      return "FioriEpcmApi#" + _instanceNumber;
    }

    // IBN cannot be resolved though WP not 1..m executed tile
    public void CannotResolveIbn(string intent)
    {
      using (new Footprint())
      {
        RuntimeServices.RuntimeContent.CannotResolveIntent(intent);
      }
    }

    public void LogError(string errorText)
    {
      using (new Footprint())
      {
        Log.Error("FioriEpcmApi: " + errorText);
      }
    }

    public void doSetTestPageResult(object result)
    {
      using (new Footprint())
      {
        RuntimeServices.FioriTestPage.FireTestPageResultReturned(result);
      }
    }

    /// <summary>
    /// After passing the version on, this runs post-logon scripting, which also marks the page
    /// ready through _flpReady2.
    /// </summary>
    public void doSetFlpVersion(string versionString)
    {
      using (new Footprint())
      {
        Log.Verbose("Received FLP version from injected call:" + versionString);
        RuntimeServices.RuntimeContent.GetFlpVersion(versionString);
        doEventFlpPostLogonScripting();
      }
    }

    public void SetCurrentUser(String user)
    {
      using (new Footprint())
      {
        Log.Verbose("Received current FLP user from injected call: " + user);
        RuntimeServices.UiCallbacks.ApplyFlpUser(user);
      }
    }

    public void GetUI5Theme(string themeResult)
    {
      using (new Footprint())
      {
        DateTime now = DateTime.Now;
        // Calls within 4 seconds of the previous one are dropped, and a dropped call also moves
        // the timestamp; with calls at 0s, 3s and 6s only the first is applied, because each later
        // call is 3 seconds after the one before.
        if (now - _lastGetUI5ThemeCall <= TimeSpan.FromSeconds(4))
        {
          _lastGetUI5ThemeCall = DateTime.Now;
          Log.Verbose("GetUI5Theme call at: " + _lastGetUI5ThemeCall.ToString() + " " + themeResult + "\nCall ignored due to latest theme call has just been performed.");
          return;
        }

        RuntimeServices.UiCallbacks.ApplyFlpTheme(themeResult, TabId);
        _lastGetUI5ThemeCall = DateTime.Now;
      }
    }

    public void GetUI5Logo(string logo, string themeResult)
    {
      using (new Footprint())
      {
        DateTime now = DateTime.Now;
        // Same 4-second throttle as the theme, but outside that window a call with an unset logo
        // applies nothing and leaves the timestamp alone, so it does not delay the next logo.
        if (now - _lastGetFlpLogoCall <= TimeSpan.FromSeconds(4))
        {
          _lastGetFlpLogoCall = DateTime.Now;
          Log.Verbose("GetUI5Logo call at: " + _lastGetFlpLogoCall.ToString() + " " + logo + "\nCall ignored due to latest theme call has just been performed.");
          return;
        }

        if (logo.IsSet())
        {
          RuntimeServices.UiCallbacks.ApplyFlpCustomLogo(logo, TabId, themeResult);
          _lastGetFlpLogoCall = DateTime.Now;
        }
      }
    }

    public string TabId
    {
      get { return _tabId; }
      // Assignment only takes effect while _tabId is not set, so SetTabId cannot replace an id
      // once one is held.
      set { if (!_tabId.IsSet()) _tabId = value; }
    }

    public void SetTabId(string tabId)
    {
      TabId = tabId;
    }

    public void SetLanguage(string language, string tabId)
    {
      using (new Footprint())
      {
        RuntimeServices.UiCallbacks.ApplyFlpLanguage(language, tabId);
      }
    }

    public void ResetFlpReady()
    {
      lock (_flpReadyEventLockObj)
      {
        // Only _flpReady is cleared; if _flpReady2 or the polling timeout is set, GetFlpReady
        // still returns true.
        _flpReady = false;
      }
    }

    public bool GetFlpReady()
    {
      lock (_flpReadyEventLockObj)
      {
        // Also true once FlpUtil reports that its polling timeout was raised, even if the page
        // never signalled.
        return _flpReady || _flpReady2 || FlpUtil.FlpPollingTimeoutRaised;
      }
    }


    // valid doEventFlpReady called from FLP
    public void doEventFlpReady(bool isInternal = false) // isInternal to differentiate internal and scripted call to doEventFlpReady
    {
      lock (_flpReadyEventLockObj)
      {
        // Does the ready work only for the first signal: if either flag is already set, including
        // by doEventFlpReady2 or post-logon scripting, the call does nothing.
        if (!_flpReady && !_flpReady2)
        {
          _flpReady = true;
          var conn = WindowExternal.Session.Connection;
          if (conn is FioriConnection fioriConnection)
          {
            using (new Footprint())
            {
              RuntimeServices.UiCallbacks.NotifyFlpReady(TabId);
              fioriConnection.FlpReadyToUse = true;
              // A startup intent is handled here: with FLP_STARTUP_FORCE_NAVIGATE on it is
              // discarded and the connection URLs reset, otherwise NavigateFlpStartupUrl resolves
              // it; both paths clear Intent, unless CompleteUrl is unset, so later ready events
              // skip this block.
              if (CommandLineOptions.SapNwbcUrl?.Intent?.IsSet() == true)
              {
                if (CfgSingleProperty.Get<bool>(CfgEnums.FLP_STARTUP_FORCE_NAVIGATE))
                {
                  CommandLineOptions.SapNwbcUrl.Intent = "";
                  fioriConnection.ResetURLs();
                }
                else
                {
                  NavigateFlpStartupUrl();
                }
              }
            }
          }
        }
      }
    }

    // valid doEventFlpReady called from FLP
    public void doEventFlpReady2(object pInterface)
    {
      // Kept for later script invocations; GetSessionTimeOut only queries the page after this has
      // been set.
      _flpInterface = pInterface;
      lock (_flpReadyEventLockObj)
      {
        // Unlike doEventFlpReady there is no first-call check: every call notifies the UI and sets
        // FlpReadyToUse again, and any later doEventFlpReady becomes a no-op.
        _flpReady2 = true;
        var conn = this.WindowExternal?.Session?.Connection;
        if (conn is FioriConnection fioriConnection)
        {
          using (new Footprint())
          {
            RuntimeServices.UiCallbacks.NotifyFlpReady(TabId);
            fioriConnection.FlpReadyToUse = true;
            if (CommandLineOptions.SapNwbcUrl?.Intent?.IsSet() == true)
            {
              if (CfgSingleProperty.Get<bool>(CfgEnums.FLP_STARTUP_FORCE_NAVIGATE))
              {
                CommandLineOptions.SapNwbcUrl.Intent = "";
                fioriConnection.ResetURLs();
              }
              else
              {
                NavigateFlpStartupUrl();
              }
            }
          }
        }
      }
    }

    // doEventFlpPostLogonScripting called with FLP version which allow to execute script handling as string replace and eval commands
    private void doEventFlpPostLogonScripting()
    {
      lock (_flpReadyEventLockObj)
      {
        // Setting the second flag makes any later doEventFlpReady do nothing.
        _flpReady2 = true;

        var conn = this.WindowExternal?.Session?.Connection;
        if (conn is FioriConnection fioriConnection)
        {
          using (new Footprint())
          {
            // Unlike the ready handlers, this triggers post-logon scripting instead of
            // NotifyFlpReady and leaves FlpReadyToUse unchanged.
            RuntimeServices.UiCallbacks.FlpPostLogonScripting(TabId);
            if (CommandLineOptions.SapNwbcUrl?.Intent?.IsSet() == true)
            {
              if (NwbcConfiguration.Instance.GetSinglePropertyValue<bool>(CfgEnums.FLP_STARTUP_FORCE_NAVIGATE))
              {
                CommandLineOptions.SapNwbcUrl.Intent = "";
                fioriConnection.ResetURLs();
              }
              else
              {
                NavigateFlpStartupUrl();
              }
            }
          }
        }
      }
    }

    public void UI5ThemeChanged()
    {
      using (new Footprint())
      {
        RuntimeServices.UiCallbacks.OnFlpThemeChanged();
      }
    }

    public void FlpHashChanged(string newHash, string oldHash)
    {
      using (new Footprint())
      {
        RuntimeServices.UiCallbacks.OnFlpHashChanged(newHash, oldHash);
      }
    }

    public void SetJouleBootstrapInfo(string url, string botName, string flpOrigin)
    {
      using (new Footprint(null, "url: ", url, ", botName: ", botName, ", flpOrigin: ", flpOrigin))
      {
        // The values go to the bridge of the active connection only; with no active
        // FioriConnection, or no bridge on it, they are dropped.
        var conn = RuntimeServices.Connections.ActiveConnection as FioriConnection;
        if (conn != null && conn.JouleBridge != null)
        {
          conn.JouleBridge.SetJouleBootstrapInfo(url, botName, flpOrigin);
        }
      }
    }

    public override String getNwbcFeatureBits()
    {
      using (new Footprint())
      {
        FeatureBits bits = new FeatureBits();
        FioriConnection conn = RuntimeServices.Connections.ActiveConnection as FioriConnection;
        // With no active FioriConnection the type is UNKNOWN, which still permits the native
        // navigation bit when the required GUI version is installed.
        FlpSapGuiTypeID guiType = conn?.SapGuiType ?? FlpSapGuiTypeID.UNKNOWN;
        if (SapGuiUtil.IsRequiredSapguiVersionInstalled && guiType != FlpSapGuiTypeID.WEB_DYNPRO_GUI)
          bits.Set(FeatureBits.NWBC_NATIVE_SAPGUI_NAV);
        // These four bits are set unconditionally; only the native navigation bit depends on the
        // environment.
        bits.Set(FeatureBits.NWBC_FLP_LOGOUT);
        bits.Set(FeatureBits.NWBC_NAVMODES);
        bits.Set(FeatureBits.NWBC_FLP_READY);
        bits.Set(FeatureBits.NWBC_FLP_READY_CALLBACK);
        
        string featureBits = bits.ToString();
        Log.Verbose("FioriEpcmApi: FeatureBits returned - " + featureBits);
        return featureBits;
      }
    }

    public void doLogOff(string logOffUrl)
    {
      using (new Footprint())
      {
        RuntimeServices.UiCallbacks.LogOffInUi(logOffUrl);
      }
    }

    internal IManageTabByScriptAPI ManageTabByScriptApi
    {
      get
      {
        // Created lazily on first access and reused afterwards; it keeps a back-reference to this
        // instance for navigation.
        if (_manageTabByScriptAPI == null)
          _manageTabByScriptAPI = new ManageTabByScriptAPI(this);
        return _manageTabByScriptAPI;
      }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ManageTabByScriptAPI : IManageTabByScriptAPI
    {
      /// <summary>
      /// Owning instance; navigation goes through its private doNavigateInternal so that a tab id
      /// can be passed.
      /// </summary>
      private FioriEpcmApi _owner;

      internal ManageTabByScriptAPI(FioriEpcmApi owner)
      {
        this._owner = owner;
      }

      /// <summary>
      /// This method opens a new tab in FLP. The method returns null if the navigation could not be started.
      /// The navigation mode on tab opening is set always to explace.
      /// </summary>
      /// <param name="target">Intent or Url</param>
      /// <param name="history"></param>
      /// <param name="targetTitle"></param>
      /// <param name="context"></param>
      /// <param name="postBodyObj">Additional attributes to target url</param>
      /// <returns>Opened FLP tab.</returns>
      public string NavigateInNewTab(string target, object history = null, object targetTitle = null, object context = null, object postBodyObj = null)
      {
        using (new Footprint(null, ", target=", target))
        {
          // The id comes from the current tick count, for example "Tab_1234" for tick 1234, so two
          // calls within the same tick get the same id.
          string tabId = "Tab_" + DateTime.Now.Ticks.ToString();

          // A true result means only that the request passed validation and was queued; the tab
          // itself is opened later on the dispatcher.
          if (_owner.doNavigateInternal(target, null, null, null, history, targetTitle, context, postBodyObj, tabId))
          {
            Log.Verbose("FioriEpcmApi.NavigateInNewTab(): returned TabId '" + tabId + "'.");
            return tabId;
          }

          return null;
        }
      }

      /// <summary>
      /// Closes the specified target tab. The length of the TabId name will be limited to 100 chars, leading to the content the end of
      /// the name will be removed before the further processing.
      /// </summary>
      /// <param name="tabId">The name of the tab ID to close</param>
      public void CloseTab(string tabId)
      {
        using (new Footprint(null, ", tabId=", tabId))
        {
          // Null or empty ids do nothing.
          if (tabId.IsSet())
          {
            RuntimeServices.UiCallbacks.CloseTab(tabId.TruncateRight(100));
          }
        }
      }

      /// <summary>
      /// Selects the specified target tab.
      /// </summary>
      /// <param name="tabId">The name of the tab ID to select</param>
      public void SelectTab(string tabId)
      {
        using (new Footprint(null, ", tabId=", tabId))
        {
          if (tabId.IsSet())
          {
            RuntimeServices.UiCallbacks.SelectTab(tabId.TruncateRight(100));
          }
        }
      }

      /// <summary>
      /// Returns the status of the specified tab. The states can be: active, inactive or not_found.
      /// </summary>
      /// <param name="tabId">The name of the tab ID to check</param>
      /// <returns>The current tab status</returns>
      public string GetTabStatus(string tabId)
      {
        using (new Footprint(null, ", tabId=", tabId))
        {
          if (tabId.IsSet())
          {
            return RuntimeServices.UiCallbacks.GetTabStatus(tabId.TruncateRight(100));
          }

          // An empty id is reported as not found without asking the UI.
          return "not_found";
        }
      }
    }

    public override bool doNavigate(string target, object mode0 = null, object winFeatures = null,
        object winName = null, object history = null, object targetTitle = null,
        object context = null, object postBodyObj = null)
    {
      using (new Footprint())
      {
        // Passes no tab id, so the mode follows mode0 and configuration instead of being forced to
        // ExPlace.
        return doNavigateInternal(target, mode0, winFeatures, winName, history,
            targetTitle, context, postBodyObj, null);
      }
    }

    private bool doNavigateInternal(string target, object mode0 = null, object winFeatures = null,
        object winName = null, object history = null, object targetTitle = null,
        object context = null, object postBodyObj = null, string tabId = null)
    {
      using (new Footprint())
      {
        // Only the checks before the dispatcher step can return false; failures in the queued part
        // do not change the result.
        if (!target.IsSet())
          return false;

        // Transaction-view targets are refused when the required GUI version is missing.
        if (target.Contains(FlpUtil.EpFlpTransactionViewPrefix) && !SapGuiUtil.IsRequiredSapguiVersionInstalled)
          return false;

        // Fixes indecsreto DCT WEBCLIENT-A110666-UKB: Issue with GET parameters in IBNs encodingg for FLP
        target = ConvertUtils.UrlDecode(target);

        Connection conn = WindowExternal.Session.Connection;
        if (conn == null) return false;
        string currIntent = null;
        // GetHostByUrl returns the connection URI and fills currIntent through its ref argument;
        // that string then serves as the host prefix for relative targets.
        System.Uri connectionUri = NwbcRuntimeUtil.GetHostByUrl(conn, ref currIntent);

        string absoluteTargetUrl = GetAbsoluteTargetUrl(currIntent, target);
        string flpUrl = "";
        // With BLOCK_PERSONALIZATION on, any target carrying a sap-personas-flavor parameter is
        // refused.
        bool blockPersonalization = (bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.BLOCK_PERSONALIZATION, false);
        if(blockPersonalization)
        {
            string sapPersonasFlavor =  BaseUrlUtil.GetUrlParameterValue(absoluteTargetUrl, "sap-personas-flavor");
            if(sapPersonasFlavor.IsSet())
            {
                return false;
            }
        }

        FioriConnection flpConnection = RuntimeServices.Connections.ActiveConnection as FioriConnection;
        string intent = "";
        string sessionId = "";
        EpcmNavMode epcmNavMode = EpcmNavMode.inPlace;
        string resolvedXAppState = string.Empty;
        // A target with a calling-session marker is split:
        // "/app?x#Obj-show#sapNwbcCallingSession42" gives sessionId "42" and intent "#Obj-show".
        // The stripped target only serves to find the intent, because target is replaced by
        // absoluteTargetUrl below.
        if (target.Contains("#") && target.Contains("#sapNwbcCallingSession"))
        {
          sessionId = target.Substring(target.LastIndexOf("#sapNwbcCallingSession") + "#sapNwbcCallingSession".Length);
          target = target.Replace("#sapNwbcCallingSession" + sessionId, "");
          intent = target.Substring(target.LastIndexOf("#"));
          target = target.Replace(intent, "");

          // "inplace" and "explace" are matched case-insensitively; any other value goes through
          // Parse.
          if (mode0 != null && mode0.ToString().ToLowerInvariant().Equals("inplace"))
          {
            epcmNavMode = EpcmNavMode.inPlace;
          }
          else if (mode0 != null && mode0.ToString().ToLowerInvariant().Equals("explace"))
          {
            epcmNavMode = EpcmNavMode.exPlace;
          }
          else
          {
            epcmNavMode = EpcmNavMode.inPlace.Parse(mode0);
          }

          // Check if XappState already sourced from resolved data outside UI
          JsonDocument resolveData;
          // When context is a JSON string, its sap-xapp-state-data property is kept and later
          // overrides any state from the URL or from flp-params; the document is disposed once the
          // value has been read.
          if ((context as String).IsSet() && (resolveData = this.IsValidJson(context as string)) != null)
          {
            JsonElement xAppStateData;
            resolveData.RootElement.TryGetProperty("sap-xapp-state-data", out xAppStateData);
            resolvedXAppState = xAppStateData.ToString();
            resolveData.Dispose();
          }
        }
        else
        {
          epcmNavMode = EpcmNavMode.inPlace.Parse(mode0);
          // Without a marker, the calling session is this window's own session.
          sessionId = WindowExternal.Session.Id.ToString();
        }

        // support SAP Microstrategy fiori app
        if (epcmNavMode != EpcmNavMode.inPlace && winFeatures == null)
          epcmNavMode = EpcmNavMode.exPlace;
        
        // absoluteTargetUrl was computed before the marker was stripped, so any marker text is
        // still part of the final target.
        target = absoluteTargetUrl;

        SapguiUrl sapguiUrl = new SapguiUrl(target);
        
        // A sap-user value longer than 12 characters is removed from target, while shorter ones
        // stay; sapguiUrl was built before this and still reflects the unmodified URL.
        string sapUser = BaseUrlUtil.GetUrlParameterValue(target, "sap-user");
        if (sapUser.IsSet() && sapUser.Length > 12)
          UrlTools.RemoveURLParamater(ref target, "sap-user");

        // check whether there is any chance that target is reachable (NiPing before passing it to FLP)
        if (sapguiUrl != null && sapguiUrl.Transaction.IsSet() && flpConnection?.SapGuiType == FlpSapGuiTypeID.NATIVE_WEBGUI)
        {
          // NiPing helps to find out whether there is any chance that target can be connected
          // see BCP : 1980297783
          // at this point it is not just possible to ensure that target is allowed to be placed within fiori launchpad
          Log.Verbose("Target contains transaction : " + sapguiUrl.Transaction + ", and GUI type is set to check connectivity => call NiPing");
          // Only transaction targets on NATIVE_WEBGUI connections are probed, and an unreachable
          // target refuses the navigation synchronously.
          if (!NiPing.TryConnect(target))
          {
            return false;
          }                    
      }
        else
        {
          Log.Verbose("No need to check connectivity using NiPing, target is : " + target + ", and the gui type is " + flpConnection?.SapGuiType);
        }        

        // The node id is built from the transaction of the final target; transaction "SU01" gives
        // "QL:SU01".
        string nodeId = "QL:" + new SapguiUrl(target).Transaction;

        // The remaining work runs later as an async lambda on the captured dispatcher; doNavigate
        // has already returned true by then, so exceptions here never reach its caller.
        _dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(async () =>
        {
          Postbody postBody = await JsHelper.GetJsPostBodyForDoNavigate(postBodyObj, false, _flpScriptExecutor);
          // Only a post body starting with sap-flp-params is parsed: its value is appended to the
          // target URL so that it can be read back, unescaped and treated as JSON.
          if (!postBody.IsEmpty && postBody.AsStringQuery.StartsWith("sap-flp-params="))
          {
            Log.Verbose(@"fioriEpcm.doNavigate: postbody is not empty and contains sap-flp-params");
            String parseUrl = absoluteTargetUrl;
            BaseUrlUtil.AddUrlParameter(ref parseUrl, postBody.AsStringQuery);
            String flpParamsValue = BaseUrlUtil.GetUrlParameterValue(parseUrl, "sap-flp-params");
            flpParamsValue = System.Uri.UnescapeDataString(flpParamsValue);
            if(flpConnection != null)
              flpConnection.FlpParams = flpParamsValue;
            
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            object jsonParams = null;
            // A value that is not JSON carries no parameters; the navigation goes on without them.
            try { jsonParams = javaScriptSerializer.DeserializeObject(flpParamsValue); } catch { }
            if (jsonParams is Dictionary<string, object>)
            {
              Dictionary<string, object> paramsDict = (Dictionary<string, object>)jsonParams;

              // system-alias is only logged; sap-flp-url becomes the FLP URL of an embedded node,
              // and sap-xapp-state-data replaces the state parsed from the target.
              if (paramsDict.ContainsKey("system-alias"))
              {
                object sysAliasValue = paramsDict["system-alias"];
                Log.Verbose(@"fioriEpcm.doNavigate: System Alias = " + sysAliasValue);
              }

              if (paramsDict.ContainsKey("sap-flp-url"))
              {
                flpUrl = paramsDict["sap-flp-url"].ToString();
                Log.Verbose(@"fioriEpcm.doNavigate: FLP Url = " + flpUrl);
              }

              if (paramsDict.ContainsKey("sap-xapp-state-data"))
              {
                string xAppState = paramsDict["sap-xapp-state-data"].ToString();
                Log.Verbose(@"fioriEpcm.doNavigate: sap-xapp-state-data = " + xAppState);

                if (sapguiUrl != null)
                {
                  if (sapguiUrl.XappState.IsSet())
                    Log.Warn("IBN sap-xapp-state-data overwritten by flp-params sap-xapp-state-data: " + xAppState);
                  sapguiUrl.XappState = xAppState;
                }
              }
            }
          }

          // Applied after the flp-params value, so state from the context JSON wins when both are
          // present.
          if (resolvedXAppState.IsSet())
          {
            Log.Verbose(@"fioriEpcm.doNavigate: sap-xapp-state-data = " + resolvedXAppState);
            if (sapguiUrl != null)
            {
              if (sapguiUrl.XappState.IsSet())
                Log.Warn("IBN sap-xapp-state-data overwritten by resolved xapp-state-data: " + resolvedXAppState);
              sapguiUrl.XappState = resolvedXAppState;
            }
          }

          // Check if Joule webclient is already open before navigation.
          // The check must run in FLP context (not in HTML5 proxy page which uses Crosscom iframe isolation),
          // so it must be done here in the runtime which has access to the FLP script executor.
          // Sets autoOpenJoule flag to pre-position the Joule avatar for the new navigation target.
          bool jouleWebclientOpen = false;
          // The open-state check runs only for in-place navigation, and its answer becomes
          // AutoOpenJoule; an unsuccessful answer or an exception leaves it false, and the
          // exception is logged.
          if (epcmNavMode == EpcmNavMode.inPlace && _flpScriptExecutor != null)
          {
            try
            {
              string jouleCheckScript = "typeof window.sap !== 'undefined' && typeof window.sap.das !== 'undefined' && typeof window.sap.das.webclient !== 'undefined' && window.sap.das.webclient.isOpen()";
              object returnValue = await (Task<object>)_flpScriptExecutor.Invoke(null, "eval", new object[] { jouleCheckScript });
              if (returnValue is IJavascriptResponse jsResponse && jsResponse.Success)
                jouleWebclientOpen = Convert.ToBoolean(jsResponse.Result);
              else if (returnValue != null && !(returnValue is IJavascriptResponse))
                jouleWebclientOpen = Convert.ToBoolean(returnValue);
            }
            catch (Exception ex)
            {
              Log.LogException(ex, "Could not check Joule webclient state in FLP");
            }
          }

          MutableNode targetNode;
          // An intent-only target with no service and no transaction becomes a node at
          // connectionUri plus intent, titled "Home" by default; every other target is embedded,
          // titled "SAP GUI" by default, and carries flpUrl.
          if (intent.IsSet() && sapguiUrl.Service == null && !sapguiUrl.Transaction.IsSet())
          {
            targetNode = new MutableNode(conn, (targetTitle as string) ?? "Home", nodeId, connectionUri + intent,
                                          CanvasAppType.CANVAS_APP_TYPE_SAP_GUI | CanvasAppType.CANVAS_APP_TYPE_CANVAS_INSTANCE_0_PAGE);
          }
          else
          {
            targetNode = new MutableNode(conn, (targetTitle as string) ?? "SAP GUI", nodeId, target,
                                          CanvasAppType.CANVAS_APP_TYPE_SAP_GUI | CanvasAppType.CANVAS_APP_TYPE_INTERNAL_IFRAME, flpUrl);
          }

          // Transaction-view targets are resolved with the tab id and skip the navigation context,
          // so ShowNextToCurrentTab is not consumed on that path.
          if (target.Contains(FlpUtil.EpFlpTransactionViewPrefix))
          {
            RuntimeUtil.ResolvePortalSapGuiTarget(targetNode, conn, true, tabId);
          }
          else
          {
            NavigationContext navContext = new NavigationContext(targetNode);
            navContext.ShowNextToCurrentTab = ShowNextToCurrentTab;
            ShowNextToCurrentTab = false;
            if (sessionId.IsSet())
              navContext.CallingSessionId = sessionId.FetchSessionId();

            // A tab id, as passed by NavigateInNewTab, forces ExPlace in that tab. Otherwise
            // ExPlace is used unless FLP_URLPATTERN_NAVIGATE_INSANCE_0 is on, in which case the
            // parsed epcm mode decides.
            if (tabId.IsSet())
            {
              navContext.NavigationMode = LsapiNavMode.ExPlace;
              navContext.TabId = tabId;
            }
            else
            {
              bool startNavigationExplace = !CfgSingleProperty.Get<bool>(CfgEnums.FLP_URLPATTERN_NAVIGATE_INSANCE_0);
              if (startNavigationExplace)
              {
                navContext.NavigationMode = LsapiNavMode.ExPlace;
              }
              else
              {
                navContext.NavigationMode = epcmNavMode.ToLsapiNavMode();
              }
            }

            navContext.AutoOpenJoule = jouleWebclientOpen;
            RuntimeServices.UiCallbacks.NavigateInUi(navContext);
          }
        }));
        // Returned before the dispatcher work has run.
        return true;
      }
    }

    public void SetIsWorkZone(bool value)
    {
      // A false value is ignored, so once any instance reports a work zone the shared flag stays
      // on.
      if (value)
        IsWorkZone = true;
    }

    /// <summary>
    /// This method constructs the absoluteTargetUrl creating it from host URL and target.
    /// If target is relative URL it is added prefix from current host.
    /// </summary>
    private static String GetAbsoluteTargetUrl(string host, String target)
    {
      // Built so that its SystemId can be passed to VerifyHost.
      var sapguiUrl = new SapguiUrl(target);

      if (target.StartsWith("/"))
      {
        Log.Verbose("Target contains relative URL and should be enhanced by host");
        VerifyHost(sapguiUrl, ref host);

        target = host + target;
        Log.Verbose("Target URL after adding of host is : " + target);
      }

      return target;
    }

    /// <summary>
    /// Returns a parsed document that the caller must dispose, or null when parsing throws.
    /// </summary>
    private JsonDocument IsValidJson(string jsonString)
    {
      try
      {
        return JsonDocument.Parse(jsonString);
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// This method retireves the host which is provided within IBN URL.
    /// Depending on the result the host will be verified and if remote connection has the same system id,
    /// then a host will be retrieved from the backend of remote connection.
    /// </summary>
    /// <param name="sapguiUrl">The connection url</param>
    /// <param name="host">current target host which should be verified</param>
    private static void VerifyHost(SapguiUrl sapguiUrl, ref String host)
    {
      // Without a primary connection, or when no secondary connection matches the target's system
      // id and has a set host parameter, host is left unchanged.
      IPrimaryConnection conn = RuntimeServices.Connections.PrimaryConnection;
      if (conn != null)
      {
        Connection newConnection = conn.GetSecondaryConnectionBySystemId(sapguiUrl.SystemId);
        Log.Verbose("The active remote connection is equal : " + newConnection);

        if (newConnection != null && newConnection.SystemId.IsSet())
        {
          // verify whether system id which is used in IBN url is the same as system id of active connection
          if (newConnection.SystemId.Equals(sapguiUrl.SystemId))
          {
            string hostVal = newConnection.Backend.GetSysParamValue(SystemInfoParamT.Host);
            if (hostVal.IsSet())
            {
              host = hostVal;
              Log.Verbose("There is a remote connection which has the same system id which is provided in target URL => use host of remote connection which is equal : " + host);
            }
          }
        }
      }
    }

    private void NavigateFlpStartupUrl()
    {
      using (new Footprint())
      {
        // With no complete startup URL it returns before clearing Intent, so the next ready signal
        // that reaches this method tries again.
        if (!CommandLineOptions.SapNwbcUrl.CompleteUrl.IsSet())
          return;

        // Intent is cleared after it is resolved, so later ready events do not navigate a second
        // time.
        RuntimeServices.UiCallbacks.ResolveStartupIntent(CommandLineOptions.SapNwbcUrl.Intent);
        CommandLineOptions.SapNwbcUrl.Intent = "";
      }
    }
  }
}
