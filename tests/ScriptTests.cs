using System.Linq;
using com.sap.nw.nwbc.model.runtime;
using FioriHost;
using Xunit;

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class ScriptTests
  {
    [Fact]
    public void TestPageResolveIntent_ForFlp2_ReplacesTheWholeNavigationCall()
    {
      var host = Host.Start("https://flp.example/sap/bc/ui2/flp");
      host.Call("doSetFlpVersion \"2.0\"");

      string script = host.TestPage.TestPageResolveIntent("Sales-display", new SessionId("7"));

      Assert.Contains("doSetTestPageResult(resolvedTarget.url);", script);
      Assert.Equal(script.Count(c => c == '('), script.Count(c => c == ')'));
    }
  }
}
