using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KNmIcchmBD;
using Xunit;

// Each test drives KNmIcchm as a COM caller does, against the stand-in service hosted here on a
// free port of this machine; what the service prints is read from Console.
public class KNmIcchmTests : IDisposable
{
    /// <summary>
    /// The message a call that does not retry is expected to give once the service's session is
    /// gone.
    /// </summary>
    private const string Inactividad = "El tiempo de inactividad ha sido superado";
    private readonly int port;
    private ServiceHost host;
    private readonly StringWriter printed = new StringWriter();
    private readonly KNmIcchm server = new KNmIcchm();

    public KNmIcchmTests()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped at once so
        // the service can take that port, which is kept for Restart.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // This must come before Open, so that every line the service prints lands in the captured
        // writer.
        Console.SetOut(printed);
        host = AppServerService.Open(port);
        server.Set_Appserver("localhost", port.ToString());
    }

    public void Dispose()
    {
        // Aborting rather than closing frees the port without waiting on open sessions.
        host.Abort();
    }

    private int Login(string user, out object dataOut, out string error)
    {
        return server.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error);
    }

    private void Login()
    {
        object dataOut;
        string error;
        Assert.Equal(0, Login("ana", out dataOut, out error));
    }

    // The session is lost: the service goes away and comes back on the same port.
    private void Restart()
    {
        host.Abort();
        host = AppServerService.Open(port);
    }

    private object Records(object parameters, string commandText, out int recsOut)
    {
        object ownerData = "";
        object answer = server.AS_GetRecords("dspEmpleados", -1, out recsOut, 0, commandText, ref parameters, ref ownerData);
        // Every call through this helper expects KNmIcchm to set the ref parameters back to an
        // empty string.
        Assert.Equal("", parameters);
        return answer;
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

    [Fact]
    public void ACallBeforeLoginGivesTheServersFaultText()
    {
        COMException e = Assert.Throws<COMException>(() => server.BuscarFechaServidor());
        Assert.Contains("La sesión no ha ingresado", e.Message);
    }

    [Fact]
    public void GetRecordsSendsParamsAsAnArray()
    {
        Login();
        int recsOut;
        // The service answers {ProviderName, CommandText, Params}, so this checks what was sent:
        // DBNull goes out as {""} and a null CommandText as "", and RecsOut is the array's length,
        // 1 here and 2 for {5, "x"}.
        Assert.Equal(new object[] { "dspEmpleados", "", new object[] { "" } }, Records(DBNull.Value, null, out recsOut));
        Assert.Equal(1, recsOut);
        Assert.Equal(new object[] { "dspEmpleados", "select", new object[] { 5 } }, Records(5, "select", out recsOut));
        Assert.Equal(new object[] { "dspEmpleados", "select", new object[] { 5, "x" } }, Records(new object[] { 5, "x" }, "select", out recsOut));
        Assert.Equal(2, recsOut);
    }

    [Fact]
    public void ApplyUpdatesGivesDBNullForANullAnswer()
    {
        Login();
        int errorCount;
        object ownerData = "";
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("dspEmpleados", new object[] { 1 }, -1, out errorCount, ref ownerData));
        Assert.Equal(0, errorCount);
    }

    [Fact]
    public void DataRequestSendsAnArrayOrDBNullAndRefusesAScalar()
    {
        Login();
        Assert.Equal(new object[] { 1, "a" }, server.AS_DataRequest("dspEmpleados", new object[] { 1, "a" }));
        Assert.Equal(new object[] { "" }, server.AS_DataRequest("dspEmpleados", DBNull.Value));
        // An array passes through unchanged and DBNull becomes {""}, but a scalar is expected to
        // throw rather than be wrapped as it is in AS_GetRecords.
        Assert.Throws<COMException>(() => server.AS_DataRequest("dspEmpleados", 5));
    }

    [Fact]
    public void ProviderCallsAnswerFromWhatWasSent()
    {
        Login();
        object ownerData = new object[] { "dueño", 1 };
        Assert.Equal(ownerData, server.AS_GetParams("dspA", ref ownerData));
        Assert.Equal("fila", server.AS_RowRequest("dspB", "fila", 1, ref ownerData));
        object parameters = new object[] { 7, "x" };
        server.AS_Execute("dspC", "delete", ref parameters, ref ownerData);
        Assert.Contains("AS_Execute(dspC, delete, {7, x}, {dueño, 1})", printed.ToString());
        // The service records each AS_ provider name the first time it is used in the session, so
        // the order here follows the three calls above.
        Assert.Equal("dspA,dspB,dspC", server.AS_GetProviderNames());
    }

    [Fact]
    public void ArrayCallsHandBackWhatWentIn()
    {
        Login();
        object[] data = { "01", 2 };
        object dataOut;
        string error = "previo";
        Assert.Equal(2, server.Generic(data, out dataOut));
        Assert.Equal(data, dataOut);
        // DBNull goes out as the one-element array {""}, so the echoed count is 1.
        Assert.Equal(1, server.Generic(DBNull.Value, out dataOut));
        Assert.Equal(new object[] { "" }, dataOut);
        Assert.Equal(2, server.EjecutarSQL(data, out dataOut, out error));
        Assert.Equal(data, dataOut);
        Assert.Equal(2, server.Procesar(data, out dataOut, ref error));
        Assert.Equal(data, dataOut);
        Assert.Equal(2, server.Progreso(data, out dataOut, out error));
        Assert.Equal(data, dataOut);
        Assert.Equal(2, server.GenerarRMT(data));
        server.BuscarPathProgramaArreglo(data, "p", "t", "u", out dataOut);
        Assert.Equal(data, dataOut);
    }

    [Fact]
    public void VoidCallsReachTheServer()
    {
        Login();
        server.AsignaEmpresa(new object[] { "01" });
        server.ActualizarSalidas("NOM001");
        Assert.Contains("AsignaEmpresa({01})", printed.ToString());
        Assert.Contains("ActualizarSalidas(NOM001)", printed.ToString());
    }

    [Fact]
    public void BuscarFechaServidorGivesTheServersClock()
    {
        Login();
        // Service and test share this machine's clock, so a one-minute window is enough.
        Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ALostSessionIsOpenedAgainByTheMethodsThatRetry()
    {
        Login();
        object[] data = { 1 };
        object dataOut, ownerData = "";
        string error;
        int count;
        // Every Restart drops the session, so each of the following calls needs a fresh login
        // before it can succeed.
        Restart();
        Records(data, "select", out count);
        Assert.Equal(1, count);
        Restart();
        Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("dspEmpleados", data, -1, out count, ref ownerData));
        Restart();
        Assert.Equal(1, server.EjecutarSQL(data, out dataOut, out error));
        Restart();
        Assert.Equal(1, server.Progreso(data, out dataOut, out error));
        Restart();
        Assert.Contains(Inactividad, Assert.Throws<COMException>(() => server.Generic(data, out dataOut)).Message);
        // Splitting on the login line gives 6 pieces, so it was printed five times: once by Login
        // and once for each of the four calls that retried, with none for Generic.
        Assert.Equal(6, printed.ToString().Split(new[] { "ProgramLogin({ana, clave})" }, StringSplitOptions.None).Length);
    }

    [Fact]
    public void ARefusedLoginIsNotOpenedAgain()
    {
        object dataOut;
        string error;
        Login("", out dataOut, out error);
        Restart();
        object parameters = DBNull.Value, ownerData = "";
        int recsOut;
        // The refused login is expected to surface again as its own error text, not as the
        // service's "La sesión no ha ingresado" fault.
        COMException e = Assert.Throws<COMException>(() => server.AS_GetRecords("dspEmpleados", -1, out recsOut, 0, "", ref parameters, ref ownerData));
        Assert.Equal("Usuario no informado", e.Message);
    }

    [Fact]
    public void DisposeClosesTheChannel()
    {
        Login();
        server.Dispose();
        object dataOut;
        // Once disposed, any further call is expected to fail as a COMException.
        Assert.Throws<COMException>(() => server.Generic(DBNull.Value, out dataOut));
    }
}
