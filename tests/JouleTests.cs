/*
 * Checks that Joule settings reach the host's Joule service and bridge, whether they come from
 * configuration (the RTP_JOULE_* lines) or from the page through SetJouleBootstrapInfo. Each test
 * starts a fresh host through TestHost.Start with only the settings it needs. It then drives the
 * host with host.Call as the page would. Finally it checks the derived URLs and scripts, the
 * dialogs recorded in HostCalls, and the task returned by AwaitIsJouleBootstrapInfoAvailable.
 */
using System.Linq;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.runtime;
using Xunit;

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class JouleTests
  {
    /// <summary>
    /// Enables Joule with an https script URL and a bot name, and is passed to TestHost.Start as
    /// its settings.
    /// </summary>
    private static readonly string[] AdminJoule =
      { "RTP_JOULE_ENABLED=true", "RTP_JOULE_URL=https://joule.example/webclient.js", "RTP_JOULE_BOT_NAME=adminbot" };

    [Fact]
    public void JouleFromConfiguration_ReachesThePage_AndKeepsPriorityOverThePage()
    {
      var host = TestHost.Start(TestHost.Url, AdminJoule);

      Assert.Equal(true, host.Call("joule.IsJouleBootstrapInfoAvailable"));
      Assert.Equal("https://flp.example/sapdas_bc_webclient_bridge", host.Joule.WebClientBridgeUrl);
      Assert.Contains("SetJouleBootstrapInfo(", host.Joule.JouleBootstrapInfoScript);

      // The page offers its own script URL, bot name and launchpad origin. The asserts below show
      // that the configured URL and bot stay, and only the bridge URL takes the page's origin.
      host.Call("SetJouleBootstrapInfo \"https://page.example/j\" \"pagebot\" \"https://flp2.example\"");

      string script = host.Joule.WebClientBridgeScript;
      Assert.Contains("\"https://joule.example/webclient.js\"", script);
      Assert.Contains("\"adminbot\"", script);
      Assert.Equal("https://joule.example/joule/adminbot", host.Joule.StandaloneJouleUrl);
      Assert.Equal("https://flp2.example/sapdas_bc_webclient_bridge", host.Joule.WebClientBridgeUrl);
      Assert.True(host.Connection.JouleBridge.AwaitIsJouleBootstrapInfoAvailable().Result);
    }

    [Fact]
    public void WebclientBridgeUrl_IsTheLaunchpadOriginAndBridgePath()
    {
      var host = TestHost.Start(TestHost.Url, AdminJoule);
      ((LandscapeServiceFiori)host.Connection.LandscapeService).Url = "https://flp.example/sap/bc/ui2/flp#Shell-home";

      host.Connection.Connect(new CanvasWindowId(2));

      Assert.Equal("https://flp.example/sapdas_bc_webclient_bridge", host.Connection.JouleBridge.WebClientBridgeUrl);
    }

    [Fact]
    public void AdminUrlWithoutHttps_IsRefusedWithADialog_AndThePageCannotReplaceIt()
    {
      var host = TestHost.Start(TestHost.Url, "RTP_JOULE_ENABLED=true", "RTP_JOULE_URL=http://joule.example/webclient.js", "RTP_JOULE_BOT_NAME=adminbot");

      // An http script URL is refused when the host starts, and the very first recorded host call
      // is the dialog naming the URL.
      Assert.StartsWith("Dialog(\"SH_JOULE_URL_NOT_HTTPS_TITLE\", \"SH_JOULE_URL_NOT_HTTPS: http://joule.example/webclient.js\"", HostCalls.Calls.First());
      // The page then offers valid https values, yet Joule stays unavailable.
      host.Call("SetJouleBootstrapInfo \"https://page.example/j\" \"pagebot\" \"https://flp.example\"");

      Assert.False(host.Joule.IsJouleBootstrapInfoAvailable);
      var available = host.Connection.JouleBridge.AwaitIsJouleBootstrapInfoAvailable();
      // The task is already complete, so a caller gets false at once instead of waiting for the
      // page.
      Assert.True(available.IsCompleted);
      Assert.False(available.Result);
    }

    [Fact]
    public void PageJoule_TakesTheFirstBotName_AndAnHttpsUrlOnly()
    {
      var host = TestHost.Start();

      // The bot list starts with an empty entry. The standalone URL below shows that bot1 is used,
      // so empty names are skipped.
      host.Call("SetJouleBootstrapInfo \"https://joule.example/j\" \",bot1,bot2\" \"https://flp.example\"");
      Assert.True(host.Joule.IsJouleBootstrapInfoAvailable);
      Assert.Equal("https://joule.example/joule/bot1", host.Joule.StandaloneJouleUrl);

      // An http URL from the page makes the info unavailable again and records a dialog as the
      // latest host call.
      host.Call("SetJouleBootstrapInfo \"http://joule.example/j\" \"bot1\" \"https://flp.example\"");
      Assert.False(host.Joule.IsJouleBootstrapInfoAvailable);
      Assert.StartsWith("Dialog(", HostCalls.Calls.Last());
    }

    [Fact]
    public void DisabledJoule_AnswersFalseWithoutWaitingForThePage()
    {
      // RTP_JOULE_ENABLED is absent, so Joule counts as off even though a URL and a bot name are
      // set.
      var host = TestHost.Start(TestHost.Url, "RTP_JOULE_URL=https://joule.example/webclient.js", "RTP_JOULE_BOT_NAME=adminbot");

      var available = host.Connection.JouleBridge.AwaitIsJouleBootstrapInfoAvailable();

      Assert.True(available.IsCompleted);
      Assert.False(available.Result);
    }
  }
}
