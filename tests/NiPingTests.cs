/*
 * Tests NiPing, which decides whether the backend behind a GUI URL can be reached. It does this by
 * running niping from the folder named by the SAPGUI_DIR setting. Loopback listeners on free ports
 * serve as reachable targets. Further tests pin down how GetNiPingTargets picks host and port from
 * query parameters and landscape message servers, and how CreateNiPingArgumentString builds the
 * command line.
 */
using System.Net;
using System.Net.Sockets;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.fioriruntime.util;
using Xunit;

namespace com.sap.nw.nwbc.fioriruntime.tests
{
  public class NiPingTests
  {
    [Fact]
    public void TryConnect_RunsNiPingFromTheSapguiFolder_AndCachesTheReachableTarget()
    {
      TestHost.Start(TestHost.Url, "SAPGUI_DIR=" + TestHost.SapguiDir);
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      // Port 0 lets the system pick a free port, and the URL uses the port actually bound.
      string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/gui?~transaction=SE80";

      Assert.True(NiPing.TryConnect(url));
      listener.Stop();
      // The listener is already stopped, yet the result is still true, because the reachable
      // target is cached and not tried again.
      Assert.True(NiPing.TryConnect(url));
      // ClosedPort returns a port that was just released, so nothing answers there.
      Assert.False(NiPing.TryConnect("http://127.0.0.1:" + TestHost.ClosedPort() + "/gui"));
    }

    [Fact]
    public void TryConnect_ReachesASecondPortOfACachedHost()
    {
      TestHost.Start(TestHost.Url, "SAPGUI_DIR=" + TestHost.SapguiDir);
      var first = new TcpListener(IPAddress.Loopback, 0);
      var second = new TcpListener(IPAddress.Loopback, 0);
      first.Start();
      second.Start();

      Assert.True(NiPing.TryConnect("http://127.0.0.1:" + ((IPEndPoint)first.LocalEndpoint).Port + "/gui"));
      Assert.True(NiPing.TryConnect("http://127.0.0.1:" + ((IPEndPoint)second.LocalEndpoint).Port + "/gui"));
      first.Stop();
      second.Stop();
    }

    [Fact]
    public void TryConnect_WithoutSapgui_Fails()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      // TestHost.Start clears SAPGUI_DIR, so niping cannot be found and the open listener does not
      // help.
      TestHost.Start();

      Assert.False(NiPing.TryConnect("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/gui"));
      listener.Stop();
    }

    [Theory]
    [InlineData("http://h1:8000/gui?sap-rfc-host=rfc1&~connectstring=cs1&~messageserver=ms1&~service=3600", "rfc1", "3600")]
    [InlineData("http://h1:8000/gui?~connectstring=cs1&~messageserver=ms1", "cs1", "8000")]
    [InlineData("http://h1:8000/gui?~messageserver=ms1", "ms1", "8000")]
    [InlineData("http://h1:8000/gui", "h1", "8000")]
    public void Targets_PreferRfcHostThenConnectStringThenMessageServerThenHost(string url, string host, string port)
    {
      // Worked example: the first row has sap-rfc-host=rfc1 and ~service=3600, giving (rfc1,
      // 3600). The rows without ~service keep the URL's port 8000.
      Assert.Equal(new[] { (host, port) }, NiPing.GetNiPingTargets(url));
    }

    [Fact]
    public void Targets_PutTheLandscapeMessageServerFirst_UnlessItIsTheSame()
    {
      // Landscape.Instance is shared state. The added server's name matches the ~sysid value in
      // the URLs below.
      Landscape.Instance.MessageServers.Add(new MessageServer { Name = "QX9", Host = "ms.example", Port = "3609" });

      // The matching message server comes first, then the URL's own host. When both are the same
      // host and port, only one entry remains.
      Assert.Equal(new[] { ("ms.example", "3609"), ("h1", "8000") }, NiPing.GetNiPingTargets("http://h1:8000/gui?~sysid=QX9"));
      Assert.Equal(new[] { ("ms.example", "3609") }, NiPing.GetNiPingTargets("http://ms.example:3609/gui?~sysid=QX9"));
    }

    [Fact]
    public void Arguments_KeepEachValueOneArgument()
    {
      // With no third argument, -I defaults to 1.
      Assert.Equal("-c -H h1 -S 3200 -X 9 -I 1", NiPing.CreateNiPingArgumentString("h1", "3200"));
      // Spaces and quotes are stripped from each value, so "h1 \"-S x\"" becomes h1-Sx and cannot
      // inject a second -S. The third argument fills -I.
      Assert.Equal("-c -H h1-Sx -S 3200 -X 9 -I 5", NiPing.CreateNiPingArgumentString("h1 \"-S x\"", "32 00", "5"));
    }
  }
}
