using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.fioriruntime.joule
{
  /// <summary>
  /// Bridge class to integrate Joule into the NWBC
  /// </summary>
  public class JouleBridge
  {
    string _jouleUrlByAdmin;
    string _botNameByAdmin;
    bool _adminUrlRejected;
    string _jouleBootstrapInfoScript;
    string _jouleWebClientBridgeScript;
    string _jouleUrl;
    string _jouleBotName;
    string _webclientBridgeUrl;
    string _standaloneJouleUrl;
    TaskCompletionSource<bool> _acquireJouleBootstrapInfoTcs = new TaskCompletionSource<bool>();
    /// <summary>
    /// Constructor of the JouleBridge class
    /// </summary>
    public JouleBridge(string fioriUrl)
    {
      var configuredJouleUrl = NwbcConfiguration.Instance
        .GetSinglePropertyValue<string>(CfgEnums.RTP_JOULE_URL);
      // An admin URL that is not HTTPS becomes null here and shows an error dialog.
      _jouleUrl = _jouleUrlByAdmin = ValidateHttpsUrl(configuredJouleUrl);
      // Once the admin URL is rejected, SetJouleBootstrapInfo ignores what the page sends, so
      // there is no fallback to a page-supplied URL.
      _adminUrlRejected = configuredJouleUrl.IsSet() && !_jouleUrlByAdmin.IsSet();
      _jouleBotName = _botNameByAdmin = NwbcConfiguration.Instance
        .GetSinglePropertyValue<string>(CfgEnums.RTP_JOULE_BOT_NAME);
      
      if (_jouleUrlByAdmin.IsSet() && _botNameByAdmin.IsSet()) {
        try {
          // If fioriUrl is not absolute, currentUri is null and the catch below logs the error.
          Uri.TryCreate(fioriUrl, UriKind.Absolute, out Uri currentUri);
          // Keeps only the scheme and authority of the FLP URL and appends the bridge path.
          _webclientBridgeUrl = currentUri.GetLeftPart(UriPartial.Authority) + "/sapdas_bc_webclient_bridge";
        } catch {
          Log.Error("Could not create WebclientBridgeUrl at startup");
        }
      }
    }

    /// <summary>
    /// Gets the script to load information needed by the Joule into the RTP page.
    /// </summary>
    public string JouleBootstrapInfoScript
    {
      get
      {
        if (!_jouleBootstrapInfoScript.IsSet())
        {
          try
          {
            _jouleBootstrapInfoScript = JavaScriptUtil.LoadJavaScriptFromFile("com.sap.nw.nwbc.fioriruntime.joule.jouleBootStrapInfo.js", Assembly.GetExecutingAssembly());
          }
          catch (Exception e)
          {
            Log.LogException(e, "Failed to load Joule Bootstrap Info script.");
          }
        }
        return _jouleBootstrapInfoScript;
      }
    }

    /// <summary>
    /// Configures the Joule Bridge Bootstrap Info
    /// </summary>
    /// <param name="url">The URL of Joule.</param>
    public void SetJouleBootstrapInfo(string url, string botName, string flpOrigin)
    {
      // After a rejected admin URL the page's values are ignored, but the awaited task is
      // completed, so AwaitIsJouleBootstrapInfoAvailable answers false.
      if (_adminUrlRejected)
      {
        _acquireJouleBootstrapInfoTcs.TrySetResult(true);
        return;
      }

      // Settings from the admin always take priority over values from the page.
      _jouleUrl = _jouleUrlByAdmin.IsSet()
        ? _jouleUrlByAdmin
        : ValidateHttpsUrl(url);

      if (_botNameByAdmin.IsSet())
        _jouleBotName = _botNameByAdmin;
      else if (botName.IsSet())
      {
        // Only the first non-empty name in a comma-separated list is used.
        var tmpBotName = botName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                .FirstOrDefault();
        if (tmpBotName != null)
        {
          _jouleBotName = tmpBotName;
        }
      }
      if (flpOrigin.IsSet())
      {
        _webclientBridgeUrl = flpOrigin + "/sapdas_bc_webclient_bridge";
      }
      if (Uri.TryCreate(_jouleUrl, UriKind.Absolute, out var parsedUrl) && parsedUrl.Authority.IsSet() && _jouleBotName.IsSet())
      {
        // Built from the Joule URL in use: the admin's, else the page's once it passed the HTTPS check.
        _standaloneJouleUrl = $"{parsedUrl.Scheme}://{parsedUrl.Authority}/joule/{_jouleBotName}";
      }
      // The guard allows repeated calls; SetResult would throw on a second completion.
      if (!_acquireJouleBootstrapInfoTcs.Task.IsCompleted) _acquireJouleBootstrapInfoTcs.SetResult(true); 
    }

    /// <summary>
    /// Gets if infos for joule are available.
    /// </summary>
    public bool IsJouleBootstrapInfoAvailable => _jouleUrl.IsSet() && _jouleBotName.IsSet() && (_webclientBridgeUrl.IsSet() || _standaloneJouleUrl.IsSet()); 

    public async Task<bool> AwaitIsJouleBootstrapInfoAvailable()
    {
      // When Joule is disabled, this returns false at once and does not wait for the page.
      if (NwbcConfiguration.Instance.GetSinglePropertyValue<bool>(CfgEnums.RTP_JOULE_ENABLED))
      {
        await _acquireJouleBootstrapInfoTcs.Task;
        return IsJouleBootstrapInfoAvailable;
      } else
      {
        return false;
      }      
    }
    
    /// <summary>
    /// Gets the script to load the JOULE webclient bridge into the SAPUI5 page.
    /// </summary>
    public string WebClientBridgeScript
    {
      get
      {
        if (!_jouleWebClientBridgeScript.IsSet())
        {
          try
          {
            _jouleWebClientBridgeScript = JavaScriptUtil.LoadJavaScriptFromFile("com.sap.nw.nwbc.fioriruntime.joule.jouleWebClientBridge.js", Assembly.GetExecutingAssembly());
          }
          catch (Exception e)
          {
            Log.LogException(e, "Failed to load Joule WebClientBridge script.");
          }
        }
        // Throws if the script failed to load, because _jouleWebClientBridgeScript is still null.
        return _jouleWebClientBridgeScript
          .Replace("{{JOULE_URL}}", _jouleUrl )
          .Replace("{{JOULE_BOT_NAME}}", _jouleBotName );
      }
    }
    
    public string WebClientBridgeUrl
    {
      get => _webclientBridgeUrl;
    }

    public string StandaloneJouleUrl
    {
      get => _standaloneJouleUrl;
    }

    /// <summary>
    /// Validates that a Joule URL uses HTTPS.
    /// </summary>
    private static string ValidateHttpsUrl(string url)
    {
      // Null or empty input is returned unchanged, with no dialog.
      if (!url.IsSet()) return url;

      if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase))
      {
        return url;
      }

      Log.Error($"Joule URL rejected — only HTTPS is allowed: {url}");

      var okButtonText = Translation.Get(NwbcTextID.SH_OK_BUTTON);
      NwbcConfiguration.Instance.DialogInterface?.Show(Translation.Get(NwbcTextID.SH_JOULE_URL_NOT_HTTPS_TITLE), Translation.Get(NwbcTextID.SH_JOULE_URL_NOT_HTTPS, url), MessageIcon.Error, true, okButtonText, okButtonText);

      return null;
    }
  }
}
