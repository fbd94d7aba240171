/*
 * Checks the JavaScript that the Fiori and TestPage services generate for the launchpad, which
 * depends on the FLP version the page reports through doSetFlpVersion. StartAt gives a fresh host
 * at a launchpad URL that has reported a version, and Resolve builds a resolve-intent script from
 * it. Further tests cover the test-page scripts, which report back through doSetTestPageResult and
 * the TestPageResultReturned event. They also cover reading application and target-mapping lists
 * from JSON, where broken or mistyped input yields fewer entries or none.
 */
using System.Linq;
using com.sap.nw.nwbc.model.runtime;
using FioriHost;
using Xunit;

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class ScriptTests
  {
    /// <summary>
    /// The version is reported before any script is read, because scripts such as
    /// CurrentUserIdScript are chosen by the reported version.
    /// </summary>
    private static Host StartAt(string flpVersion)
    {
      var host = TestHost.Start("https://flp.example/sap/bc/ui2/flp");
      host.Call("doSetFlpVersion \"" + flpVersion + "\"");
      return host;
    }

    /// <summary>
    /// Passes the same version explicitly together with session id 5. The default mode is inPlace.
    /// </summary>
    private static string Resolve(string intent, string flpVersion, EpcmNavMode mode = EpcmNavMode.inPlace) =>
      StartAt(flpVersion).Fiori.GetResolveIntentScript(mode, intent, new FlpVersion(flpVersion), new SessionId("5"));

    [Fact]
    public void FioriService_GivesTheLaunchpadScriptsForTheReportedVersion()
    {
      var host = StartAt("1.120.0");

      Assert.Contains("doSetFlpVersion(oVersionInfo.version)", (string)host.Call("fiori.FlpVersionScript"));
      Assert.Contains("FlpHashChanged(newHash, oldHash)", (string)host.Call("fiori.HashChangedScript"));
      Assert.Contains("getService(\"UserInfo\").getId()", (string)host.Call("fiori.CurrentUserIdScript"));
      // Through host.Call the arguments arrive as text: mode 0, the intent, the version and the
      // session id.
      string script = (string)host.Call("fiori.GetResolveIntentScript 0 \"#Sales-display\" \"1.120.0\" \"5\"");
      Assert.StartsWith("try{sap.ushell.Container.getService(\"NavTargetResolution\").resolveTarget( {\"target\": {\"semanticObject\": \"Sales\",\"action\": \"display\"}", script);
      // The intent's "#" is encoded as %23 and appended to the resolved URL, followed by the
      // calling session marker with id 5.
      Assert.Contains("doNavigate(oResult.url+\"%23Sales-display#sapNwbcCallingSession5\",0,", script);
    }

    /// <summary>
    /// The cases mark version steps: 1.63.0 uses resolveHashFragment with explace navmode, 1.133.0
    /// uses resolveTarget, 1.134.0 passes the text and null, and 1.145.0 and 2.0.0 also pass the
    /// stringified flp-params.
    /// </summary>
    [Theory]
    [InlineData("1.63.0", "resolveHashFragment(\"#Sales-display?sap-ushell-navmode=explace\")")]
    [InlineData("1.133.0", ".resolveTarget( {")]
    [InlineData("1.134.0", "resolvedTarget.text,null);")]
    [InlineData("1.145.0", "resolvedTarget.text,JSON.stringify(resolvedTarget['flp-params']));")]
    [InlineData("2.0.0", "resolvedTarget.text,JSON.stringify(resolvedTarget['flp-params']));")]
    public void ResolveIntentScript_FollowsTheFlpVersion(string flpVersion, string expected)
    {
      Assert.Contains(expected, Resolve("#Sales-display", flpVersion));
    }

    [Theory]
    [InlineData("1.133.0", "getService(\"UserInfo\").getId();\n")]
    [InlineData("1.134.0", "getServiceAsync(\"UserInfo\")")]
    [InlineData("2.0.0", "getServiceAsync(\"UserInfo\")")]
    public void UserIdScript_FollowsTheFlpVersion(string flpVersion, string expected)
    {
      Assert.Contains(expected, StartAt(flpVersion).Fiori.CurrentUserIdScript);
    }

    [Fact]
    public void ResolveIntentScript_PassesIntentParameters()
    {
      string script = Resolve("#Sales-display?a=1&b=x&sap-system-data=%7B%22id%22%3A1%7D&sap-xapp-state-data=%7B%22k%22%3A2%7D", "1.120.0");

      // Worked example: a=1 stays a number and b=x becomes a string. sap-system-data is
      // URL-decoded and passed as the sap-system object. sap-xapp-state-data is decoded and
      // wrapped in JSON.stringify, and explace navmode is added.
      Assert.Contains("\"params\": {\"a\":1,\"b\":\"x\",\"sap-system\":{\"id\":1},\"sap-xapp-state-data\":JSON.stringify({\"k\":2}),\"sap-ushell-navmode\":\"explace\"}", script);
      // A parameter without a value becomes an empty string, and the trailing "&" adds nothing.
      Assert.Contains("\"params\": {\"flag\":\"\",\"sap-ushell-navmode\":\"explace\"}", Resolve("#Sales-display?flag&", "1.120.0"));
    }

    [Fact]
    public void ResolveIntentScript_ForAnExplicitWindowWithoutParameters_PassesNone()
    {
      string script = Resolve("#Sales-display", "1.120.0", EpcmNavMode.ExplicitWindow);

      // With an explicit window and no parameters, no params object is sent, and navigation is
      // called with mode 2.
      Assert.Contains("\"action\": \"display\"}}).done(", script);
      Assert.Contains(",2,null,null,null,oResult.text);", script);
    }

    [Fact]
    public void ResolveIntentScript_WithoutSemanticObjectAndAction_CannotResolve()
    {
      // "#Sales" has no action after a dash, so the script only reports the intent as
      // unresolvable.
      Assert.Equal("window.external.getPrivateEpcm().CannotResolveIbn(\"#Sales\");", Resolve("#Sales", "1.120.0"));
    }

    [Fact]
    public void TestPage_TurnsTheLaunchpadScriptsToResults()
    {
      var host = StartAt("1.120.0");
      object reported = null;
      // Captures whatever the page later reports through doSetTestPageResult.
      host.TestPage.TestPageResultReturned += result => reported = result;

      string version = (string)host.Call("testpage.TestPageGetVersion");
      host.Call("doSetTestPageResult \"1.120.0\"");

      Assert.Contains("window.external.getPrivateEpcm().doSetTestPageResult(oVersionInfo.version);\n", version);
      // The test-page script reports the version only as a test result and never calls
      // doSetFlpVersion, so the host's FLP version stays as it is.
      Assert.DoesNotContain("doSetFlpVersion", version);
      Assert.Equal("1.120.0", reported);
      Assert.Contains("doSetTestPageResult(\"Cannot resolve intent => \" + \"#Sales-display\")", host.TestPage.TestPageResolveIntent("Sales-display", new SessionId("5")));
      Assert.Contains("\"Cannot resolve intent => \" + \"#Sales-\\u0022display\")", host.TestPage.TestPageResolveIntent("Sales-\"display", new SessionId("5")));
      // An empty intent yields an empty script.
      Assert.Equal("", host.TestPage.TestPageResolveIntent("", new SessionId("5")));
    }

    [Theory]
    [InlineData("1.120.0")]
    [InlineData("2.0.0")]
    public void TestPageUserId_ReportsTheUserAndTheError(string flpVersion)
    {
      string script = StartAt(flpVersion).TestPage.TestPageGetUserId;

      Assert.DoesNotContain("SetCurrentUser", script);
      Assert.Contains("doSetTestPageResult(userId)", script);
      // Only the 2.0.0 script also reports an error from reading the user info.
      Assert.Equal(flpVersion == "2.0.0", script.Contains("doSetTestPageResult(\"Error getting user info:\", error)"));
    }

    [Theory]
    [InlineData("1.133.0", "doSetTestPageResult(sap.ushell.Container.getUser().getTheme(")]
    [InlineData("1.134.0", "doSetTestPageResult(SAPBusinessClient.getTheme())")]
    public void TestPageTheme_FollowsTheFlpVersion(string flpVersion, string expected)
    {
      // Up to 1.133.0 the theme comes from the launchpad user, and from 1.134.0 it comes from
      // SAPBusinessClient.
      Assert.Contains(expected, StartAt(flpVersion).TestPage.TestPageGetTheme);
    }

    [Theory]
    [InlineData("2.0", "doSetTestPageResult(resolvedTarget.url);")]
    [InlineData("1.120.0", "doSetTestPageResult(oResult.url);")]
    public void TestPageResolveIntent_ForFlp2_ReplacesTheWholeNavigationCall(string flpVersion, string expected)
    {
      var host = StartAt(flpVersion);

      string script = host.TestPage.TestPageResolveIntent("Sales-display", new SessionId("7"));

      Assert.Contains(expected, script);
      // The counts of opening and closing parentheses match, so swapping the navigation call for
      // FLP 2 leaves no call unbalanced.
      Assert.Equal(script.Count(c => c == '('), script.Count(c => c == ')'));
    }

    [Fact]
    public void Applications_AreReadFromJson_AndNoneFromBrokenJson()
    {
      var host = TestHost.Start();
      const string apps = "{\"applications\":{" +
        "\"app1\":{\"sap.app\":{\"title\":\"Orders\",\"destination\":\"QX1\",\"crossNavigation\":{\"inbounds\":{" +
          "\"in1\":{\"semanticObject\":\"Sales\",\"action\":\"display\"},\"in2\":{\"semanticObject\":\"Other\"}}}}," +
          "\"sap.integration\":{\"urlTemplateId\":\"ui5\"}}," +
        "\"empty\":{\"sap.app\":{\"title\":1}}";

      // Cutting the JSON off after "app2": makes the whole parse yield an empty result, not a
      // partial list.
      var complete = host.TestPage.GetListOfApplicationsFromJson(apps + "}}");
      var broken = host.TestPage.GetListOfApplicationsFromJson(apps + ",\"app2\":");

      // Only app1 is listed. The "empty" entry, which has a numeric title and no inbounds, is left
      // out.
      Assert.Equal(new[] { "app1" }, complete.Keys);
      // TITLE comes from sap.app.title and destination from sap.app. semanticObject and action
      // come from inbound in1, and appType comes from sap.integration.urlTemplateId.
      Assert.Equal("Orders|QX1|Sales|display|ui5", string.Join("|", new[] { "TITLE", "destination", "semanticObject", "action", "appType" }.Select(k => complete["app1"][k])));
      Assert.Empty(broken);
    }

    [Fact]
    public void TargetMappings_AreReadFromJson_UntilAValueIsNoString()
    {
      var host = TestHost.Start();

      // tm2 has a numeric semanticObject. Per this test's name, reading stops there, so tm3 is
      // never listed even though its text is a string.
      var mappings = host.TestPage.GetListOfTargetMappingsFromJson("{\"targetMappings\":{" +
        "\"tm1\":{\"semanticObject\":\"Sales\",\"semanticAction\":\"display\",\"applicationType\":\"URL\",\"text\":\"Orders\",\"systemAlias\":\"QX1\"}," +
        "\"tm2\":{\"semanticObject\":2},\"tm3\":{\"text\":\"Never\"}}}");

      Assert.Equal(new[] { "tm1" }, mappings.Keys);
      Assert.Equal("Sales|display|URL|Orders|QX1", string.Join("|", mappings["tm1"].Values));
      // When targetMappings is an array rather than an object, no mappings are returned.
      Assert.Empty(host.TestPage.GetListOfTargetMappingsFromJson("{\"targetMappings\":[]}"));
    }
  }
}
