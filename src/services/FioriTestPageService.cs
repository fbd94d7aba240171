/*
 * Builds JavaScript snippets for a Fiori launchpad test page and parses launchpad JSON into
 * per-app parameter maps. Each snippet reports one value through
 * window.external.getPrivateEpcm().doSetTestPageResult: the launchpad version, user id, language,
 * whether a Work Zone module script is present, the theme, or the URL an intent resolves to.
 * Several snippets start from scripts taken from FioriService, where AdaptScript swaps one named
 * call, arguments included, for a doSetTestPageResult call. Every snippet then goes through
 * GetPrettyScript, which adds line breaks and indentation and falls back to the unformatted text
 * if that throws. The theme and intent snippets pick their strategy from
 * FioriService.CurrentFlpVersion, and FireTestPageResultReturned passes a reported value on to
 * subscribers of TestPageResultReturned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using com.sap.nw.nwbc.model.configuration;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.fioriruntime.services
{
    /// <summary>
    /// This class is an implementation of <see cref="IFioriTestPageService"/>
    /// </summary>
    public class FioriTestPageService : IFioriTestPageService
    {

        [Inject]
        internal IConnectionService ConnectionService { get; set; }
        [Inject]
        internal IFioriService FioriService { get; set; }

        public event Action<Object> TestPageResultReturned;

        public void FireTestPageResultReturned(Object result)
        {
            // With no subscribers the null-conditional call does nothing, so a result fired before
            // anyone subscribes is dropped.
            TestPageResultReturned?.Invoke(result);
        }

        public string TestPageGetVersion
        {
            get
            {
                // The first doSetFlpVersion(...) call in the source script, arguments included,
                // becomes doSetTestPageResult(oVersionInfo.version); if the name does not occur,
                // the script is used unchanged.
                string script = AdaptScript(FioriService.FlpVersionScript, "doSetFlpVersion", "doSetTestPageResult(oVersionInfo.version)");
                return GetPrettyScript(script);
            }
        }

        public string TestPageGetUserId
        {
            get
            {
                string script = AdaptScript(FioriService.CurrentUserIdScript, "SetCurrentUser", "doSetTestPageResult(userId)");
                // Each AdaptScript pass replaces only the first match, so this repeat turns a
                // second SetCurrentUser call into a report as well; when there is no second call,
                // it changes nothing.
                script = AdaptScript(script, "SetCurrentUser", "doSetTestPageResult(userId)");
                // This replacement writes the full window.external.getPrivateEpcm() path itself
                // and passes both the message text and the error object, so a failure is reported
                // to the test page instead of being logged to the console.
                script = AdaptScript(script, "console.error", "window.external.getPrivateEpcm().doSetTestPageResult(\"Error getting user info:\", error)");
                return GetPrettyScript(script);
            }
        }

        public string TestPageGetLanguage
        {
            get
            {
                string script = @"var language = sap.ui.getCore().getConfiguration().getLanguage();
window.external.getPrivateEpcm().doSetTestPageResult(language);";
                return GetPrettyScript(script);
            }
        }

        public string TestPageGetIsWorkzone
        {
            get
            {
                // The ^= selector matches any script tag whose data-sap-ui-module value starts
                // with sap/workzone, and the comparison with null reports true or false.
                string script =
                    @"window.external.getPrivateEpcm().doSetTestPageResult(document.querySelector('script[data-sap-ui-module^=""sap/workzone""]') != null);";

                return GetPrettyScript(script);
            }
        }

        public string TestPageGetTheme
        {
            get
            {
                string script = "";

                // Worked cases: for 1.120, Minor 120 < 134 and Major 1 < 2, so the old call is
                // used. Version 1.134 fails both Major < 1 and Minor < 134, and 2.x fails Major <
                // 2, so both take the new call; any 0.x version takes the old one.
                if ((FioriService.CurrentFlpVersion.Major < 1 || FioriService.CurrentFlpVersion.Minor < 134) && (FioriService.CurrentFlpVersion.Major < 2))
                {
                    // deprecated strategy for up to 1.133.x
                    script =
    @"try {
	window.external.getPrivateEpcm().doSetTestPageResult(sap.ushell.Container.getUser().getTheme(sap.ushell.User.prototype.constants.themeFormat.THEME_NAME_PLUS_URL));
} catch (error) {
	window.external.getPrivateEpcm().doSetTestPageResult(""Error getting user info:"", error);
};
";
                }
                else
                {
                    // new strategy from 1.134.x on
                    script =
    @"try {
	sap.ui.require([""sap/ushell/api/SAPBusinessClient""], (SAPBusinessClient) => {
		window.external.getPrivateEpcm().doSetTestPageResult(SAPBusinessClient.getTheme())
	});
} catch (error) {
	window.external.getPrivateEpcm().doSetTestPageResult(""Error getting user info:"", error);
};
";
                }
                return GetPrettyScript(script);
            }
        }

        public string TestPageResolveIntent(string intent, SessionId sessionId)
        {
            string script = "";

            // When the intent is not set, the empty script passes through GetPrettyScript
            // unchanged and an empty string is returned.
            if (intent.IsSet())
            {
                // A bare intent such as Sales-display becomes #Sales-display before the resolve
                // script is built.
                if (!intent.StartsWith("#"))
                    intent = "#" + intent;

                script = FioriService.GetResolveIntentScript(EpcmNavMode.EmbeddedInFLP, intent, FioriService.CurrentFlpVersion, sessionId);
                // The navigation call is swapped for a result report, so the test page gets the
                // resolved URL instead of opening the target. Up to 1.133.x the scripts name the result
                // oResult, from 1.134.x on resolvedTarget.
                string result = ((FioriService.CurrentFlpVersion.Major < 1 || FioriService.CurrentFlpVersion.Minor < 134) && (FioriService.CurrentFlpVersion.Major < 2)) ? "oResult" : "resolvedTarget";
                script = AdaptScript(script, "doNavigate", "doSetTestPageResult(" + result + ".url)");
                // The intent is put in as its own JavaScript string literal, so a double quote in it
                // stays text.
                script = AdaptScript(script, "CannotResolveIbn", "doSetTestPageResult(\"Cannot resolve intent => \" + " + JsonSerializer.Serialize(intent) + ")");
            }

            return GetPrettyScript(script);
        }

        /// <summary>
        /// Collects title and destination from sap.app, semanticObject and action from the first
        /// inbound, and appType from sap.integration.urlTemplateId, with case-insensitive keys;
        /// apps with none of these are left out. Any exception, such as invalid JSON or an app
        /// entry that is not an object, is swallowed, and the apps collected before it are
        /// returned.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetListOfApplicationsFromJson(string json)
        {
            Dictionary<string, Dictionary<string, string>> result = new();

            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;

                if (root.TryGetProperty("applications", out var apps) && apps.ValueKind == JsonValueKind.Object)
                {
                    foreach (var app in apps.EnumerateObject())
                    {
                        string appId = app.Name;
                        var appConfig = app.Value;
                        var appParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                        if (appConfig.TryGetProperty("sap.app", out var sapApp) && sapApp.ValueKind == JsonValueKind.Object)
                        {
                            if (sapApp.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
                            {
                                appParams["title"] = title.GetString();
                            }

                            if (sapApp.TryGetProperty("destination", out var destination) && destination.ValueKind == JsonValueKind.String)
                            {
                                appParams["destination"] = destination.GetString();
                            }

                            if (sapApp.TryGetProperty("crossNavigation", out var nav) && nav.ValueKind == JsonValueKind.Object
                                && nav.TryGetProperty("inbounds", out var inbounds) && inbounds.ValueKind == JsonValueKind.Object)
                            {
                                foreach (var inbound in inbounds.EnumerateObject())
                                {
                                    var inboundConfig = inbound.Value;

                                    if(inboundConfig.ValueKind == JsonValueKind.Object)
                                    {
                                        if (inboundConfig.TryGetProperty("semanticObject", out var so) && so.ValueKind == JsonValueKind.String)
                                        {
                                            appParams["semanticObject"] = so.GetString();
                                        }

                                        if (inboundConfig.TryGetProperty("action", out var act) && act.ValueKind == JsonValueKind.String)
                                        {
                                            appParams["action"] = act.GetString();
                                        }
                                    }

                                    // The loop stops after the first inbound even when that
                                    // inbound is not an object, in which case no semanticObject or
                                    // action is recorded.
                                    break; // Only take the first inbound for now
                                }
                            }

                        }

                        if (appConfig.TryGetProperty("sap.integration", out var sapIntegration) && sapIntegration.ValueKind == JsonValueKind.Object &&
                            sapIntegration.TryGetProperty("urlTemplateId", out var urlTemplateId) && urlTemplateId.ValueKind == JsonValueKind.String)
                        {
                            appParams["appType"] = urlTemplateId.GetString();
                        }

                        if (appParams.Count > 0)
                        {
                            result[appId] = appParams;
                        }
                    }
                }
            } catch { }
            
            return result;
        }

        /// <summary>
        /// Maps semanticAction to action, applicationType to appType, text to title and systemAlias
        /// to destination, so entries share the keys used by GetListOfApplicationsFromJson. Unlike
        /// there, a mapping with a non-empty name is added even when it has none of these fields,
        /// and the keys are case-sensitive.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> GetListOfTargetMappingsFromJson(string json)
        {
            Dictionary<string, Dictionary<string, string>> result = new();
            
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                JsonElement root = document.RootElement;

                if (root.TryGetProperty("targetMappings", out var tms))
                {
                    foreach (var tm in tms.EnumerateObject())
                    {
                        if (tm.Name.IsSet())
                        {
                            if(tms.TryGetProperty(tm.Name, out var mappingConfig))
                            {
                                Dictionary<string,string> mappingParams = new();
                                
                                if(mappingConfig.TryGetProperty("semanticObject", out var so))
                                    mappingParams.Add("semanticObject", so.GetString());
                                if(mappingConfig.TryGetProperty("semanticAction", out var sa))
                                    mappingParams.Add("action", sa.GetString());
                                if(mappingConfig.TryGetProperty("applicationType", out var at))
                                    mappingParams.Add("appType", at.GetString());
                                if(mappingConfig.TryGetProperty("text", out var t))
                                    mappingParams.Add("title", t.GetString());
                                if(mappingConfig.TryGetProperty("systemAlias", out var sys))
                                    mappingParams.Add("destination", sys.GetString());

                                // Add throws on a repeated mapping name, and GetString throws on a
                                // value that is neither a string nor null; either way the catch
                                // below returns the mappings added so far.
                                result.Add(tm.Name, mappingParams);
                            }

                        }
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Trace: with oldMethodName doNavigate, "a; doNavigate(f(x), y); b" becomes "a; " +
        /// newMethodCall + "; b".
        /// </summary>
        private string AdaptScript(string originalScript, string oldMethodName, string newMethodCall)
        {
            // Only the first occurrence of the name is replaced. The span runs from the name up to
            // and including the ')' that matches the first '(' after it, so nested parentheses in
            // the original call's arguments are replaced with the call.
            int start = originalScript.IndexOf(oldMethodName);

            if (start == -1)
                return originalScript;

            // If the call is not closed, the script is returned unchanged and the redirection to
            // doSetTestPageResult silently does not happen.
            int end = originalScript.IndexOf('(', start);
            // Depth already reaches 1 on the first '(' itself, so the loop breaks only when the
            // matching ')' brings it back to 0.
            int depth = 0;
            while (end != -1 && end < originalScript.Length)
            {
                if (originalScript[end] == '(')
                    depth++;
                else if (originalScript[end] == ')' && --depth == 0)
                    break;
                end++;
            }

            // End is -1 when no '(' follows the name, and it equals Length when the text ran out
            // before depth returned to 0; otherwise it moves past the ')' so that the closing
            // parenthesis is removed as well.
            if( end == -1 || end == originalScript.Length)
                return originalScript;
            else
                end++;

            return originalScript.Substring(0, start) + newMethodCall + originalScript.Substring(end);
        }

        /// <summary>
        /// PrettyPrintJs throws, for example, when a '}' outside a string has no open '{', because
        /// the indent goes negative and new string(' ', -2) throws ArgumentOutOfRangeException; the
        /// script is then returned unformatted.
        /// </summary>
        private string GetPrettyScript(string originalScript)
        {
            try
            {
                return PrettyPrintJs(originalScript);
            }
            catch
            {
                return originalScript;
            }
        }

        /// <summary>
        /// Outside string literals it breaks the line after each '{' and ';' and before each '}',
        /// indenting two spaces per open brace. For example, a{b;} becomes a{, then b; indented two
        /// spaces, then a line of only two spaces, then }.
        /// </summary>
        private string PrettyPrintJs(string js)
        {
            var sb = new System.Text.StringBuilder();
            int indent = 0;
            bool inString = false;
            char stringChar = '\0';

            for (int i = 0; i < js.Length; i++)
            {
                char c = js[i];
                // At the end of the input, next is a space, so a final '{', ';' or '}' still gets
                // its line break.
                char next = (i + 1 < js.Length) ? js[i + 1] : ' ';

                // Handle string literals (avoid breaking inside strings)
                if (c == '"' || c == '\'')
                {
                    if (!inString)
                    {
                        inString = true;
                        stringChar = c;
                    }
                    else if (stringChar == c)
                    {
                        // A quote of the other kind inside a literal, such as the apostrophe in
                        // "it's", does not end it, because only the opening quote character closes
                        // the string.
                        inString = false;
                    }
                    sb.Append(c);
                    continue;
                }

                if (!inString)
                {
                    switch (c)
                    {
                        case '{':
                            sb.Append(c);
                            // If the source already has a line break here, none is added, but the
                            // indentation is still written before that existing break.
                            if (next != '\n') sb.Append('\n');
                            sb.Append(new string(' ', ++indent * 2));
                            break;

                        case '}':
                            if (next != '\n') sb.Append('\n');
                            sb.Append(new string(' ', --indent * 2)).Append(c);
                            break;

                        case ';':
                            sb.Append(c);
                            if (next != '\n') sb.Append('\n');
                            sb.Append(new string(' ', indent * 2));
                            break;

                        default:
                            sb.Append(c);
                            break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

    }
}
