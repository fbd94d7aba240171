/*
 * Drives the bridge object that the page's script reaches through a test host and checks what it
 * passes on. Each script call goes in through host.Call as a command line, and its effects are
 * read back from the calls recorded in HostCalls.Calls, from the log lines and from connection
 * state. Navigation tests look at the last recorded NavigateInUi call, tab tests use the tab API,
 * and the readiness and keep-alive tests depend on answers to earlier calls. Static state such as
 * the work-zone flag, the polling-timeout flag and environment variables outlives a single test.
 */
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.fioriruntime.windowexternal;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util.trace;
using FioriHost;
using Xunit;

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class BridgeTests
  {
    /// <summary>
    /// This is null when no navigation reached the host, which is how the refusal tests show that
    /// nothing was opened.
    /// </summary>
    private static string Navigated => HostCalls.Calls.LastOrDefault(c => c.StartsWith("NavigateInUi"));

    [Fact]
    public void Session_GivesThePageItsBridge_UntilDisposed()
    {
      var host = TestHost.Start();
      var windowExternal = host.Session.WindowExternal;

      Assert.IsType<FioriEpcmApi>(windowExternal.getPrivateEpcm());
      Assert.NotNull(windowExternal.ManageTabByScriptAPI);
      Assert.NotNull(windowExternal.console);

      // After Dispose the window object hands out neither the EPCM object nor the tab API, so the
      // page loses its bridge.
      windowExternal.Dispose();

      Assert.Null(windowExternal.getPrivateEpcm());
      Assert.Null(windowExternal.ManageTabByScriptAPI);
    }

    [Fact]
    public void DoNavigate_OpensTheAbsoluteTargetInTheUi()
    {
      var host = TestHost.Start();

      // A target that starts with a slash is resolved against the connection's host. The page's
      // "inplace" mode still ends up as ExPlace unless configuration changes it, as the mode test
      // shows.
      Assert.Equal(true, host.Call("doNavigate \"/sap/bc/ui2/flp#Sales-display\" \"inplace\""));

      Assert.Contains("https://flp.example/sap/bc/ui2/flp#Sales-display", Navigated);
      Assert.Contains("mode=ExPlace", Navigated);
    }

    [Fact]
    public void DoNavigate_DecodesTheTarget_AndOpensTheIntentOfTheCallingSessionInTheLaunchpad()
    {
      var host = TestHost.Start();

      // The percent-encoded target decodes to "/app#Sales-show#sapNwbcCallingSession42". The first
      // hash part becomes the intent on the launchpad page path in place of "/app", and the number
      // after the calling-session marker, 42, is passed on as callingSession.
      host.Call("doNavigate \"%2Fapp%23Sales-show%23sapNwbcCallingSession42\" \"inplace\"");

      Assert.StartsWith("NavigateInUi(\"Home\" QL: https://flp.example/sap/bc/ui2/flp#Sales-show [", Navigated);
      Assert.Contains("CANVAS_APP_TYPE_CANVAS_INSTANCE_0_PAGE", Navigated);
      Assert.Contains("callingSession=42", Navigated);
    }

    [Fact]
    public void DoNavigate_Refuses_PersonalizationWhenBlocked_AndTransactionViewsWithoutSapgui()
    {
      // Extra arguments of TestHost.Start are configuration settings; this one blocks
      // personalization targets.
      var host = TestHost.Start(TestHost.Url, "BLOCK_PERSONALIZATION=true");

      Assert.Equal(false, host.Call("doNavigate \"/app?sap-personas-flavor=x\""));
      Assert.Equal(false, host.Call("doNavigate \"/" + FlpUtil.EpFlpTransactionViewPrefix + "SE80\""));
      Assert.Null(Navigated);

      // Setting the GUI directory variable turns the same transaction-view target from refused
      // into one that the host resolves.
      System.Environment.SetEnvironmentVariable("SAPGUI_DIR", TestHost.SapguiDir);
      Assert.Equal(true, host.Call("doNavigate \"/" + FlpUtil.EpFlpTransactionViewPrefix + "SE80\""));
      Assert.StartsWith("ResolvePortalSapGuiTarget(", HostCalls.Calls.Last());
    }

    [Fact]
    public void DoNavigate_TakesTheModeFromConfiguration()
    {
      // With this setting the page's "inplace" stays InPlace instead of becoming ExPlace.
      var host = TestHost.Start(TestHost.Url, "FLP_URLPATTERN_NAVIGATE_INSANCE_0=true");

      host.Call("doNavigate \"/app\" \"inplace\"");

      Assert.Contains("mode=InPlace", Navigated);
    }

    [Fact]
    public void DoNavigate_DropsASapUserLongerThan12Characters()
    {
      var host = TestHost.Start();

      // "ABCDEFGHIJKLM" has 13 characters, so the sap-user parameter is removed and only a=1
      // stays, while the 12-character name below is kept. The trailing space in the expected text
      // pins the end of the URL.
      host.Call("doNavigate \"/app?sap-user=ABCDEFGHIJKLM&a=1\"");
      Assert.Contains("https://flp.example/app?a=1 ", Navigated);

      host.Call("doNavigate \"/app?sap-user=ABCDEFGHIJKL&a=1\"");
      Assert.Contains("https://flp.example/app?sap-user=ABCDEFGHIJKL&a=1 ", Navigated);
    }

    [Fact]
    public void DoNavigate_ToATransactionOfANativeWebguiConnection_NeedsNiPing()
    {
      var host = TestHost.Start(TestHost.Url, "SAPGUI_DIR=" + TestHost.SapguiDir, "SapGuiType=NATIVE_WEBGUI");

      // Nothing listens on the closed port, so this connection's transaction target is refused
      // before any navigation.
      Assert.Equal(false, host.Call("doNavigate \"http://127.0.0.1:" + TestHost.ClosedPort() + "/gui?~transaction=SE80\""));
      Assert.Null(Navigated);
    }

    [Fact]
    public void DoNavigate_KeepsFlpParamsOfThePostBody_AndOpensJouleWhereItWasOpen()
    {
      var host = TestHost.Start();
      // The page's script answers true only when eval is called, and with that answer the
      // navigation below carries autoOpenJoule=True.
      var epcm = TestHost.Page(host, (target, function) => function == "eval");
      var postBody = new Dictionary<string, object> { ["sap-flp-params"] = "{\"sap-flp-url\":\"https://flp.example/other\"}" };

      // The post body is a dictionary, so its sap-flp-params field is taken as a parameter. The
      // JSON in it is stored on the connection, and its sap-flp-url appears in the navigation as
      // flp.
      epcm.doNavigate("/gui?~transaction=SE80", "inplace", null, null, null, "Orders", null, postBody);
      // The post body is read through a task, so the navigation is checked only after pumping.
      Host.Pump();

      Assert.Equal("{\"sap-flp-url\":\"https://flp.example/other\"}", host.Connection.FlpParams);
      Assert.StartsWith("NavigateInUi(\"Orders\" QL:SE80 https://flp.example/gui?~transaction=SE80 [", Navigated);
      Assert.Contains("flp=https://flp.example/other", Navigated);
      Assert.Contains("autoOpenJoule=True", Navigated);

      // Text that is not JSON does not stop the navigation; only the start of the call is checked
      // here.
      postBody["sap-flp-params"] = "not json";
      epcm.doNavigate("/gui?~transaction=SE81", "inplace", null, null, null, "Orders", null, postBody);
      Host.Pump();

      Assert.StartsWith("NavigateInUi(\"Orders\" QL:SE81 ", Navigated);
    }

    [Fact]
    public void Tabs_OpenedByScript_CanBeSelectedAskedForAndClosed()
    {
      var host = TestHost.Start();
      var tabs = host.Session.WindowExternal.ManageTabByScriptAPI;

      // Each new tab's id is returned to the page and is part of the navigation as tab=...; script
      // tabs open ExPlace.
      var first = (string)host.Call("tabs.NavigateInNewTab \"#Sales-display\"");
      Assert.Contains("tab=" + first, Navigated);
      Assert.Contains("mode=ExPlace", Navigated);
      var second = (string)host.Call("tabs.NavigateInNewTab \"#Sales-change\"");
      tabs.SelectTab(first);

      Assert.Equal("active", tabs.GetTabStatus(first));
      Assert.Equal("inactive", tabs.GetTabStatus(second));
      tabs.CloseTab(first);
      Assert.Equal("not_found", tabs.GetTabStatus(first));
    }

    [Fact]
    public void Tabs_IdsAreCutAt100_AndAnEmptyIdIsNotFound()
    {
      var host = TestHost.Start();
      var tabs = host.Session.WindowExternal.ManageTabByScriptAPI;

      // Ids are cut to their first 100 characters before they reach the host, so 150 't's arrive
      // as 100.
      tabs.CloseTab(new string('t', 150));
      Assert.Equal("CloseTab(\"" + new string('t', 100) + "\")", HostCalls.Calls.Last());

      HostCalls.Calls.Clear();
      // An empty id is answered not_found without asking the host at all.
      Assert.Equal("not_found", tabs.GetTabStatus(""));
      Assert.Empty(HostCalls.Calls);
    }

    [Fact]
    public void FlpReady_NotifiesTheHost_AndNavigatesTheStartupIntentOnce()
    {
      var host = TestHost.Start();

      // Both ready events notify the host, but the startup intent is resolved only on the first
      // one. Skip(1) leaves out the call recorded while the host started.
      host.Call("doEventFlpReady");
      host.Call("doEventFlpReady2 {}");

      Assert.Equal(new[] { "NotifyFlpReady(null)", "ResolveStartupIntent(\"#Sales-display\")", "NotifyFlpReady(null)" }, HostCalls.Calls.Skip(1));
      Assert.True(host.Connection.FlpReadyToUse);
      Assert.Equal(true, host.Call("GetFlpReady"));
    }

    [Fact]
    public void FlpReady_WithForcedNavigation_DiscardsTheStartupIntentAndResetsTheUrl()
    {
      // With forced navigation the startup intent is cleared instead of resolved, and the
      // connection URL goes back to the bare launchpad page.
      var host = TestHost.Start(TestHost.Url, "FLP_STARTUP_FORCE_NAVIGATE=true");

      host.Call("doEventFlpReady");

      Assert.DoesNotContain(HostCalls.Calls, c => c.StartsWith("ResolveStartupIntent"));
      Assert.Equal("", CommandLineOptions.SapNwbcUrl.Intent);
      Assert.Equal("https://flp.example/sap/bc/ui2/flp", host.Connection.Url);
    }

    [Fact]
    public void FlpReady_IsReset_UnlessThePollingTimedOut()
    {
      var host = TestHost.Start();
      host.Call("doEventFlpReady");

      // ResetFlpReady makes GetFlpReady false again, but once the polling-timeout flag is raised
      // GetFlpReady answers true anyway.
      host.Call("ResetFlpReady");
      Assert.Equal(false, host.Call("GetFlpReady"));

      FlpUtil.FlpPollingTimeoutRaised = true;
      try
      {
        Assert.Equal(true, host.Call("GetFlpReady"));
      }
      finally
      {
        // The flag is static, so it is restored even when the assertion fails; otherwise later
        // tests would see a ready launchpad.
        FlpUtil.FlpPollingTimeoutRaised = false;
      }
    }

    [Fact]
    public void SetFlpVersion_StoresTheVersion_AndMarksTheLaunchpadReady()
    {
      // The host starts with a URL that has no hash intent. Once a version is set, the ready event
      // produces only the post-logon scripting call, with no NotifyFlpReady and no intent.
      var host = TestHost.Start("https://flp.example/sap/bc/ui2/flp");

      host.Call("doSetFlpVersion \"1.120.5\"");
      host.Call("doEventFlpReady");

      Assert.Equal("1.120.5", host.Fiori.CurrentFlpVersion.ToString());
      Assert.Equal(new[] { "FlpPostLogonScripting(null)" }, HostCalls.Calls.Skip(1));
    }

    [Fact]
    public void LaunchpadCalls_ReachTheHost()
    {
      var host = TestHost.Start();
      // The list is cleared so that the expected list matches exactly the calls made below, in
      // order.
      HostCalls.Calls.Clear();

      host.Call("SetLanguage \"DE\" \"T1\"");
      host.Call("SetCurrentUser \"ALICE\"");
      host.Call("FlpHashChanged \"#a\" \"#b\"");
      host.Call("UI5ThemeChanged");
      host.Call("doLogOff \"/logoff\"");
      host.Call("CannotResolveIbn \"#X-y\"");
      // LogError writes to the log, not to the host, which is why seven calls leave only six host
      // entries.
      host.Call("LogError \"boom\"");

      Assert.Equal(new[]
      {
        "ApplyFlpLanguage(\"DE\", \"T1\")", "ApplyFlpUser(\"ALICE\")", "OnFlpHashChanged(\"#a\", \"#b\")",
        "OnFlpThemeChanged()", "LogOffInUi(\"/logoff\")", "CannotResolveIntent(\"#X-y\")"
      }, HostCalls.Calls);
      Assert.Contains("ERROR FioriEpcmApi: boom", Log.Lines);
    }

    [Fact]
    public void ThemeAndLogo_WithinFourSecondsOfTheLastCall_AreDropped_AndTheTabIdIsSetOnce()
    {
      var host = TestHost.Start();
      host.Call("SetTabId \"T1\"");
      // The tab id is taken only once: T2 is ignored and later calls carry T1.
      host.Call("SetTabId \"T2\"");
      HostCalls.Calls.Clear();

      // Only the first theme is applied, and the second one, sent right after, is dropped. For
      // logos, the empty name makes no call and does not hold back logo1, while logo2, sent right
      // after logo1, is dropped.
      host.Call("GetUI5Theme \"sap_horizon\"");
      host.Call("GetUI5Theme \"sap_fiori_3\"");
      host.Call("GetUI5Logo \"\" \"sap_horizon\"");
      host.Call("GetUI5Logo \"logo1.png\" \"sap_horizon\"");
      host.Call("GetUI5Logo \"logo2.png\" \"sap_horizon\"");

      Assert.Equal(new[] { "ApplyFlpTheme(\"sap_horizon\", \"T1\")", "ApplyFlpCustomLogo(\"logo1.png\", \"T1\", \"sap_horizon\")" }, HostCalls.Calls);
    }

    [Fact]
    public void WorkZoneFlag_IsOnlySwitchedOn()
    {
      var host = TestHost.Start();

      // The static flag can only be switched on, so false leaves it true, and it stays true for
      // later tests.
      host.Call("SetIsWorkZone true");
      host.Call("SetIsWorkZone false");

      Assert.True(FioriEpcmApi.IsWorkZone);
    }

    [Fact]
    public void FeatureBits_OfferNativeSapguiNavigationOnlyWithSapguiAndNotForWebDynpro()
    {
      var host = TestHost.Start();
      // The bits read bit 0 first, as FeatureBits writes them. "01111" means native GUI navigation
      // is off and the other four bits are on. Setting the GUI directory turns bit 0 on, and a Web
      // Dynpro GUI type turns it off again.
      Assert.Equal("01111", host.Call("getNwbcFeatureBits"));

      System.Environment.SetEnvironmentVariable("SAPGUI_DIR", TestHost.SapguiDir);
      Assert.Equal("11111", host.Call("getNwbcFeatureBits"));

      ((LandscapeServiceFiori)host.Connection.LandscapeService).SapGuiType = FlpSapGuiTypeID.WEB_DYNPRO_GUI;
      Assert.Equal("01111", host.Call("getNwbcFeatureBits"));
    }

    [Fact]
    public void KeepAlive_CallsTheLaunchpadInterfaceThatReadyHandedOver()
    {
      var host = TestHost.Start();
      var flp = new object();
      var calls = new List<string>();
      // Records each script function that is called and whether it ran on the object handed over
      // by the ready event. The keep-alive call answers success with the text "true", and every
      // other call answers 30.
      var epcm = TestHost.Page(host, (target, function) =>
      {
        calls.Add(function + (target == flp ? " on flp" : ""));
        return function == "isAnyAppKeptAlive" ? new JavascriptResponse { Success = true, Result = "true" } : (object)30;
      });

      // Before any ready handover the timeout is 5 without asking the page; the calls list below
      // starts with the activity notice.
      Assert.Equal(5, epcm.GetSessionTimeOut().Result);
      epcm.doEventFlpReady2(flp);
      epcm.NotifyUserActive();

      Assert.True(epcm.IsAnyAppKeptAlive().Result);
      Assert.Equal(30, epcm.GetSessionTimeOut().Result);
      // The second 30 comes without a new call, since the list holds only one
      // getSessionTimeoutMinutes.
      Assert.Equal(30, epcm.GetSessionTimeOut().Result);
      Assert.Equal(new[] { "notifyUserActivity on flp", "isAnyAppKeptAlive on flp", "getSessionTimeoutMinutes on flp" }, calls);
    }

    [Fact]
    public void KeepAlive_WithFailedAnswers_GivesFalseAndTheDefaultTimeout()
    {
      var host = TestHost.Start();
      int asked = 0;
      var epcm = TestHost.Page(host, (target, function) =>
      {
        asked++;
        // The keep-alive answer reports failure even though its result is true, and "soon" is not
        // a number.
        return function == "isAnyAppKeptAlive" ? new JavascriptResponse { Success = false, Result = true } : (object)"soon";
      });
      epcm.doEventFlpReady2(new object());

      Assert.False(epcm.IsAnyAppKeptAlive().Result);
      Assert.Equal(5, epcm.GetSessionTimeOut().Result);
      // Both timeout calls fall back to 5. Together with the keep-alive call that makes three page
      // calls, so a failed timeout is asked again rather than kept.
      Assert.Equal(5, epcm.GetSessionTimeOut().Result);
      Assert.Equal(3, asked);
    }
  }
}
