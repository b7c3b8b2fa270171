using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using AppServer;
using KNmIcchmBD;
using Xunit;

// Each test drives KNmIcchm as a COM caller does, against the stand-in service hosted here on a
// free port of this machine.
public class KNmIcchmTests : IDisposable
{
    private readonly int port;
    private ServiceHost host;
    private readonly KNmIcchm server = new KNmIcchm();

    public KNmIcchmTests()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        host = AppServerService.Open(port);
        server.Set_Appserver("localhost", port.ToString());
    }

    public void Dispose()
    {
        host.Abort();
    }

    private int Login(string user, out object dataOut, out string error)
    {
        return server.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error);
    }

    [Fact]
    public void LoginIsAcceptedWithAUserAndRefusedWithout()
    {
        object dataOut;
        string error;
        Assert.Equal(1, Login("", out dataOut, out error));
        Assert.Equal("Usuario no informado", error);
        Assert.Equal(0, Login("ana", out dataOut, out error));
        Assert.Equal(new object[] { "ana", "clave" }, dataOut);
    }
}
