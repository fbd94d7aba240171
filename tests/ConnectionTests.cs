using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.fioriruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class ConnectionTests
  {
    [Fact]
    public void Connect_BuildsLaunchpadUrlAndBecomesCurrentConnection()
    {
      var service = new LandscapeServiceFiori
      {
        Name = "QX1", Url = "https://flp.example/sap/bc/ui2/flp", Client = "100", Language = "EN", User = "ALICE"
      };
      var connection = new FioriConnection(FioriRuntime.Instance, ConnectionState.Default, ConnectionType.Fiori, service);

      connection.Connect(new CanvasWindowId(1));

      Assert.Equal("https://flp.example/sap/bc/ui2/flp?sap-client=100&sap-language=EN&sap-user=ALICE", connection.Url);
      Assert.Same(connection, FioriRuntime.Instance.CurrentConnection);
    }
  }
}
