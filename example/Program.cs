// Does a COM caller's part: creates KNmIcchm (as COM activation by its ProgId would), points it at
// the application server, logs in and reads back. Usage: mono Example.exe HOST PORT USER
using System;
using KNmIcchmBD;

class Program
{
    static void Main(string[] args)
    {
        using (KNmIcchm server = new KNmIcchm())
        {
            server.Set_Appserver(args[0], args[1]);
            object dataOut;
            string error;
            if (server.ProgramLogin(new object[] { args[2] }, out dataOut, out error) != 0)
            {
                Console.WriteLine("Login refused: " + error);
                return;
            }
            int recsOut;
            object parameters = new object[] { "2026", 5 };
            object ownerData = "";
            object records = server.AS_GetRecords("dspEmpleados", -1, out recsOut, 0, "select * from empleados", ref parameters, ref ownerData);
            Console.WriteLine("AS_GetRecords: " + Text(records) + ", RecsOut " + recsOut);
            Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
        }
    }

    static string Text(object value)
    {
        object[] array = value as object[];
        return array == null ? Convert.ToString(value) : "{" + string.Join(", ", Array.ConvertAll(array, Text)) + "}";
    }
}
