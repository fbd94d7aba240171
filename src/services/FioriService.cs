/*
 * Produces JavaScript snippets that the host runs inside a Fiori launchpad page, and reads the
 * launchpad version, locale and parameters of the active connection. Each script calls back into
 * the host through window.external.getPrivateEpcm(), so it only works in a page where that object
 * exists. The navigation script depends on the launchpad version: the caller passes an FlpVersion,
 * and its major and minor numbers choose one of three resolution APIs. Most text values placed
 * into the scripts pass through ToJsString, so they arrive as quoted JavaScript string literals.
 */
using System;
using System.Text.Json;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.fioriruntime.services
{
  public class FioriService : IFioriService
  {
    [Inject]
    internal IConnectionService ConnectionService { get; set; }

    public FlpVersion CurrentFlpVersion
    {
      get
      {
        // Null whenever there is no active connection or it is not a Fiori connection; locale and
        // params below follow the same rule.
        if (ConnectionService.ActiveConnection is core.FioriConnection fioriConnection)
          return fioriConnection.FlpVersion;

        return null;
      }
    }
    
    public string CurrentFlpLocale
    {
      get
      {
        if (ConnectionService.ActiveConnection is core.FioriConnection fioriConnection)
          return fioriConnection.FlpLocale;

        return null;
      }
    }
    
    public string CurrentFlpParams
    {
      get
      {
        if (ConnectionService.ActiveConnection is core.FioriConnection fioriConnection)
          return fioriConnection.FlpParams;

        return null;
      }
    }

    public string CurrentUserIdScript
    {
      get
      {
        // Reads CurrentFlpVersion, so it needs an active Fiori connection with a known version.
        // For example, 1.136 or any 2.x takes the promise-based path, while 1.120 takes the
        // synchronous getService path.
        string script = "";
        // Pre-Requisites: Ushell Services UserInfo and named UserInfo requires user to be logged in, otherwise they won't work
        if ((CurrentFlpVersion.Major >= 1
            && CurrentFlpVersion.Minor >= 134) 
            || CurrentFlpVersion.Major >= 2)
        {
           // The id reaches the host only once the promise resolves; on rejection the error goes
           // to the browser console and SetCurrentUser is not called.
           script = "var userId = \"\"; sap.ushell.Container.getServiceAsync(\"UserInfo\").then(function(oResult) {" +
              "userId = oResult.getId();" +
              "window.external.getPrivateEpcm().SetCurrentUser(userId);" +
            "}).catch(function(error) {" +
              "console.error(\"Error getting user info:\", error);" +
            "});";
        }
        else
        {
          script = "var userId = sap.ushell.Container.getService(\"UserInfo\").getId();\n";
          script += "window.external.getPrivateEpcm().SetCurrentUser(userId);";
        }
        return script;
      }
    }
    
    public string FlpVersionScript
    {
      get
      {
        // Reports the version string through doSetFlpVersion once VersionInfo.load resolves;
        // nothing is reported if loading fails.
        return "sap.ui.require([\"sap/ui/VersionInfo\"], function(VersionInfo) {" + 
          "VersionInfo.load().then(function(oVersionInfo) {" +  
          "  window.external.getPrivateEpcm().doSetFlpVersion(oVersionInfo.version);" +
          "});});";
      }
    }
    
    public string HashChangedScript
    {
      get
      {
        // Every hash change in the launchpad is forwarded to the host with both the new and the
        // old hash.
        return "function onHashChanged(newHash, oldHash){\n" + 
          "  window.external.getPrivateEpcm().FlpHashChanged(newHash, oldHash);\n" +
          "}\n\n" + 
          "window.hasher.changed.add(onHashChanged.bind(this), this);";
      }
    }
    
    public string GetResolveIntentScript(EpcmNavMode mode, string intent, FlpVersion flpVersion, SessionId id)
    {
      string enrichedIntent = EnrichIntent(mode, intent);
      string intentParameter = string.Empty;
      string script = "";

      // The legacy path covers major 0 and major 1 below minor 64. For example, 1.52 uses
      // resolveHashFragment, 1.71 uses resolveTarget, and 1.134 or 2.x use SAPBusinessClient.
      if ((flpVersion.Major < 1
        || flpVersion.Minor < 64)
        && flpVersion.Major < 2)
      {

        // The host receives the resolved URL with the unencoded intent and the calling-session
        // marker appended, then the mode as an integer and the resolved text.
        script = "sap.ushell.Container.getService(\"NavTargetResolution\").resolveHashFragment(" +
          ToJsString(enrichedIntent) + 
        ").done(function (oResult){" + 
          "window.external.getPrivateEpcm().doNavigate(oResult.url+" + 
          ToJsString(intent + "#sapNwbcCallingSession" + id) + "," + 
          ((int) mode) + ",null,null,null,oResult.text);" + 
        "}).fail(function(){" +
          "window.external.getPrivateEpcm().CannotResolveIbn(" +
          ToJsString(intent) + ");" + 
        "})";
      }
      else
      {
        // With no '-' there is no semantic object or action to split out. This return also skips
        // the focus calls and the try/catch wrapper.
        if (!intent.Contains("-"))
        {
          return "window.external.getPrivateEpcm().CannotResolveIbn(" + ToJsString(intent) + ");";
        }

        var indexSemObjActionSeparator = intent.IndexOf("-", StringComparison.InvariantCulture);
        var semanticObject = intent.Substring(1, indexSemObjActionSeparator - 1);
        // Offsets found in intent still fit enrichedIntent, because enrichedIntent begins with
        // intent. Example: "#SalesOrder-display?id=5" becomes "…?id=5&sap-ushell-navmode=explace".
        // Here '-' is at 11 and '?' at 19, which gives "SalesOrder" and "display"; the leading
        // character is skipped.
        var indexActionIntentParamSeparator = enrichedIntent.IndexOf("?", StringComparison.InvariantCulture);
        // enrichedIntent lacks '?' only in ExplicitWindow mode with an intent that has no
        // parameters; then the action is everything after '-'.
        var action = indexActionIntentParamSeparator >= 0 ? enrichedIntent.Substring(indexSemObjActionSeparator + 1,
          enrichedIntent.IndexOf("?", StringComparison.InvariantCulture) - indexSemObjActionSeparator - 1)
          : intent.Substring(indexSemObjActionSeparator + 1);

        if (indexActionIntentParamSeparator >= 0)
        {
          var intentParameterString = enrichedIntent.Substring(enrichedIntent.IndexOf("?", StringComparison.InvariantCulture) + 1);
          var intentParameters = intentParameterString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
          
          foreach (string param in intentParameters)
          {
            var paramKeyValue = param.Split('=');
            var paramKey = paramKeyValue[0];
            // A parameter with no '=' has an empty value.
            var paramValue = ConvertUtils.UrlDecode(paramKeyValue.Length > 1 ? paramKeyValue[1] : "");
            
            // Values that parse as JSON are inserted as raw JavaScript; all other values become
            // quoted strings. In the example, id=5 gives "id":5 and the navmode gives
            // "sap-ushell-navmode":"explace".
            if (IsValidJson(paramValue))
            {
              // The key comparison ignores case; the renamed sap-system key keeps its JSON value.
              if (paramKey.ToLower().Equals("sap-system-data"))
                paramKey = "sap-system"; 

              if (paramKey.ToLower().Equals("sap-xapp-state-data"))
              {
                // The app-state JSON is handed over as a JSON.stringify string rather than as an
                // object.
                intentParameter += ToJsString(paramKey) + ":JSON.stringify(" + paramValue + "),";
              }
              else
                intentParameter += ToJsString(paramKey) + ":" + paramValue + ",";
            }
            else
            {
              intentParameter += ToJsString(paramKey) + ":" + ToJsString(paramValue) + ",";
            }
          }
          
          intentParameter = intentParameter.TrimEnd(',');
          // Produces the ",\"params\": {...}" fragment that follows the target object, or nothing
          // when no segments remained.
          intentParameter = intentParameters.Length > 0 ? ",\"params\": {" + intentParameter + "}": "";
        }
         
        if ((flpVersion.Major >= 1 && flpVersion.Minor >= 134) || flpVersion.Major >= 2)
        {
          // Major 1 below minor 145 passes null as the last doNavigate argument; later versions
          // pass the resolved flp-params as JSON text.
          var paramScript = (flpVersion.Minor < 145 && flpVersion.Major < 2) ? "null" : @"JSON.stringify(resolvedTarget['flp-params'])";

          // Any error thrown while awaiting resolution reports "#SemanticObject-action" to
          // CannotResolveIbn. Here, unlike the legacy path, the intent is URL-encoded before it is
          // appended.
          script = "sap.ui.require([\"sap/ushell/api/SAPBusinessClient\"],async (SAPBusinessClient) => {" +
            "try { const resolvedTarget = await SAPBusinessClient.resolveNavigationTarget({" +
            "\"target\": {" +
              "\"semanticObject\": " + ToJsString(semanticObject) + "," +
              "\"action\": " + ToJsString(action) + "}" +
              intentParameter +		  
              "});" +
              "window.external.getPrivateEpcm().doNavigate(resolvedTarget.url+" + ToJsString(ConvertUtils.UrlEncode(intent) + "#sapNwbcCallingSession" + id) + "," + (int) mode + "," + 
              "null,null,null,resolvedTarget.text," + paramScript + ");}" +
            " catch (e) {window.external.getPrivateEpcm().CannotResolveIbn(" + ToJsString("#" + semanticObject + "-" + action) + ");}" +
            "})";
        }
        else
        {
          // Used from 1.64 through 1.133: the same target and params, but through callback-style
          // done/fail handlers.
          script = "sap.ushell.Container.getService(\"NavTargetResolution\").resolveTarget( {" +
            "\"target\": {" + 
              "\"semanticObject\": " + ToJsString(semanticObject) + "," +
              "\"action\": " + ToJsString(action) + "}" + 
              intentParameter +		  
              "}).done(function (oResult){"+
              "window.external.getPrivateEpcm().doNavigate(oResult.url+" + ToJsString(ConvertUtils.UrlEncode(intent) + "#sapNwbcCallingSession" + id) + "," + (int)  mode + 
              ",null,null,null,oResult.text);}).fail(function(){"+
              "window.external.getPrivateEpcm().CannotResolveIbn(" + ToJsString("#" + semanticObject + "-" + action) + ");})";
        }
      }

      // On the asynchronous paths these calls run before resolution finishes.
      script += ";window.focus();window.blur();";
     
      // The try catches only errors thrown while the script starts; later promise failures are
      // left to their own handlers.
      return WrapWithTryCatch(script);
    }

    private string EnrichIntent(EpcmNavMode mode, string intent)
    {
      string enrichedIntent = intent;
      // ExplicitWindow keeps the intent unchanged; otherwise "#A-b" becomes
      // "#A-b?sap-ushell-navmode=explace", and "#A-b?x=1" becomes
      // "#A-b?x=1&sap-ushell-navmode=explace".
      if (mode != EpcmNavMode.ExplicitWindow)
      {
        if (!intent.Contains("?"))
          enrichedIntent += "?";
        else
          enrichedIntent += "&";

        enrichedIntent += "sap-ushell-navmode=explace";
      } 
      return enrichedIntent;
    }
    
    private string WrapWithTryCatch(string script)
    {
     // The backtick template is evaluated in the browser, so the log receives the JavaScript
     // error's name and message.
     return "try{" + script + "}catch(e){window.external.getPrivateEpcm().LogError(`${e.name}: ${e.message}`);}";
    }

    private string ExtendWithSleepScript(string script)
    {
      string sleepScript = "function sleep(ms){\n" + 
          "     return new Promise(resolve => setTimeout(resolve, ms));\n" + "}\n";
      
      return sleepScript + "\n" + script;
    }

    private bool IsValidJson(string jsonString)
    {
      try
      {
        // Any parse failure, including an empty string, counts as not JSON.
        JsonDocument.Parse(jsonString); 
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    private static string ToJsString(string value)
    {
      // Serializing a string yields a double-quoted, escaped literal that is valid JavaScript;
      // null becomes the literal null.
      return JsonSerializer.Serialize(value);
    }

  }
}
