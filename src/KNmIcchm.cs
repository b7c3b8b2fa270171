/*
 * Exposes a remote service to COM callers through a class that forwards each call to a WCF channel
 * (IKNmIcchmWCF) built from a host and port. Set_Appserver must run first, because it creates that
 * channel in the com field; ProgramLogin stores its input so that InicializaServer can later
 * rebuild the channel and log in again. Each forwarding method turns COM variants such as DBNull
 * or boxed arrays into object[] before calling the service. WCF failures are turned into
 * COMException, or into return codes for some methods. Several methods reconnect once through
 * InicializaServer and retry after a communication error or timeout.
 */
using System;
using KNmIcchmBD.ServiceReference;
using KactusDiscovery;
using System.ServiceModel;
using System.Runtime.InteropServices;
using Midas;

namespace KNmIcchmBD
{
    /// <summary>
    /// COM interface for the non-AS_ members of the class, exposed under a fixed GUID so that COM
    /// clients can bind to a stable identity.
    /// </summary>
    [Guid("2AD579D4-148F-4AB9-8165-06B3BEDF617E")]
    [ComVisible(true)]
    public interface IKNmIcchm
    {
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int Procesar(object pDataIn, out object pDataOut, ref string pStError);
        int Progreso(object pDataIn, out object pDataOut, out string pStError);
    }

    /// <summary>
    /// Registered under the ProgId and GUID below, with an AutoDual class interface, so late-bound
    /// COM clients can create it by name. It also carries the IAppServer members (AS_*), which
    /// forward to the same channel.
    /// </summary>
    [ProgId("KNmIcchmBD.KNmIcchm")]
    [Guid("C6EB321B-D722-4EC1-9515-021FCF144B5F")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class KNmIcchm : IKNmIcchm, IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed text that several catch blocks use in place of the exception's own message for
        /// CommunicationException or TimeoutException. It is prefixed with the exception type name.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Null until Set_Appserver runs. Every method dereferences it inside its try, so an
        /// earlier call fails with a NullReferenceException, which most methods rethrow as a
        /// COMException.
        /// </summary>
        private IKNmIcchmWCF com;

        //respaldo
        object g_data_in;
        /// <summary>
        /// g_data_out and g_Txterror only receive the outputs of the login replayed by
        /// InicializaServer; g_data_in holds the last ProgramLogin input so it can be replayed.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Written by Set_Appserver and read back by InicializaServer to rebuild the channel to the
        /// same endpoint.
        /// </summary>
        string g_host;
        string g_port;

        /// <summary>
        /// Does no setup: the channel exists only after Set_Appserver.
        /// </summary>
        public KNmIcchm() { }

        #region METODOS COM clsKNmIccHM
        /// <summary>
        /// FaultException derives from CommunicationException, so its catch must come first.
        /// Otherwise service faults would be taken as lost connections and retried.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object Result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, which reaches COM as a null variant instead
                // of an empty object reference.
                if (Result == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return Result;
                }

            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }

            catch (CommunicationException)
            {
                // Reconnects and retries exactly once. If the retry throws, that exception leaves
                // this catch block as it is and is not wrapped in a COMException.
                InicializaServer();
                object Result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (Result == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return Result;
                }
            }
            catch (TimeoutException)
            {
                // A timeout gets the same single reconnect and retry as a lost connection.
                InicializaServer();
                object Result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (Result == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return Result;
                }
            }
            catch (Exception ex)
            {
                // The type name and the message are joined without a separator, for example
                // "System.InvalidCastException" followed directly by the message text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Params is normalised to object[] before the call: an array passes through, and any other
        /// value is wrapped as a one-element array.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {

            // The service receives an empty string rather than null when the caller passes no
            // command text.
            if (CommandText == null)
            {
                CommandText = "";
            }
            // DBNull becomes "", so the wrapping below sends { "" } rather than { DBNull }.
            if (Params is System.DBNull)
            {
                Params = "";
            }
            object[] MParams;
            // Example: Params = 5 is not an object[], so MParams becomes { 5 }; an object[] of
            // three items is sent unchanged.
            if ((Params is object[]) && !(Params is DBNull))
            {
                MParams = (object[])Params;
            }
            else
            {
                MParams = new object[] { Params };
            }
            try
            {
                object Result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref MParams, ref OwnerData);
                // Whatever the service wrote back into MParams is not copied to the caller; the
                // caller's Params always ends up as "".
                Params = "";
                return Result;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object Result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref MParams, ref OwnerData);
                Params = "";
                return Result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object Result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref MParams, ref OwnerData);
                Params = "";
                return Result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Data must be an object[] or DBNull. Any other type fails the cast inside the try and
        /// comes back as a COMException naming InvalidCastException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            // Declared outside the try so the retry in the CommunicationException catch can send
            // the same array again.
            object[] MData = null;
            try
            {
                if (!(Data is System.DBNull))
                {
                    MData = (Object[])Data;

                }
                else
                {
                    // DBNull becomes a one-element array holding "", matching the DBNull handling
                    // in Generic.
                    MData = new object[] { "" };
                }
                return com.AS_DataRequest(ProviderName, MData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, MData);
            }
            catch (TimeoutException e)
            {
                // Unlike AS_ApplyUpdates and AS_GetRecords, a timeout here is not retried; the
                // caller gets the fixed inactivity text.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Retries once after a lost connection, but reports a timeout as a COMException with the
        /// fixed text.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Same error pattern as AS_GetProviderNames: one reconnect for CommunicationException, no
        /// retry for a timeout.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Row and OwnerData pass through without conversion, and errors follow the same pattern as
        /// AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Never reconnects: every failure, including a lost connection, is raised as a
        /// COMException.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);

            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Communication errors and timeouts do not throw here. They return 0 with the exception
        /// message in p_txtError and a boxed 0 in p_data_out.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Saved before the call, so even a failed login leaves input behind for
                // InicializaServer to replay.
                g_data_in = p_data_in;
                // A non-array input fails this cast and, through the last catch, reaches the
                // caller as a COMException.
                object[] MDataIn = (object[])p_data_in;
                object[] pDataOUT;
                int sw = com.ProgramLogin(MDataIn, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return sw;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // InicializaServer throws only when the result is 1, so this 0 does not stop it,
                // and the caller goes on to its retry.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }
        /// <summary>
        /// Unlike most methods, the input is converted before the try. A non-array, non-DBNull
        /// input throws a plain InvalidCastException that no catch below handles.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] MDataIN;
            if (pDataIN is System.DBNull)
            {
                MDataIN = new object[] { "" };
            }
            else
            {
                MDataIN = (object[])pDataIN;
            }

            try
            {
                object[] pDataOutAux;
                int sw = com.Generic(MDataIN, out pDataOutAux);
                pDataOUT = pDataOutAux;
                return sw;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // No reconnect: a lost connection is reported with the fixed inactivity text after
                // the exception type name.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's DateTime without change; every failure becomes a COMException,
        /// with two spaces between the type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Fire-and-forget forward of a program code. It never reconnects, and each failure becomes
        /// a COMException.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// pArrPrograma must be an object[]. The service's output array is handed back boxed in
        /// pDataOUT.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] MpArrPrograma = (object[])pArrPrograma;
                object[] pDataOutAux;
                com.BuscarPathProgramaArreglo(MpArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOutAux);
                pDataOUT = pDataOutAux;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Returns the service's integer result directly. It does not reconnect after any failure.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] MpDataIN = (object[])pDataIN;
                return com.GenerarRMT(MpDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// pDataIN must be an object[]; the call returns nothing, and every failure becomes a
        /// COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] MpDataIN = (object[])pDataIN;
                com.AsignaEmpresa(MpDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Retries once after a lost connection or a timeout. Both retry paths repeat the cast
        /// because MpDataIN is scoped to the try block.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] MpDataIN = (object[])pDataIN;
                object[] pDataOutAux;
                int sw = com.EjecutarSQL(MpDataIN, out pDataOutAux, out pStError);
                pDataOUT = pDataOutAux;
                return sw;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] MpDataIN = (object[])pDataIN;
                object[] pDataOutAux;
                int sw = com.EjecutarSQL(MpDataIN, out pDataOutAux, out pStError);
                pDataOUT = pDataOutAux;
                return sw;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] MpDataIN = (object[])pDataIN;
                object[] pDataOutAux;
                int sw = com.EjecutarSQL(MpDataIN, out pDataOutAux, out pStError);
                pDataOUT = pDataOutAux;
                return sw;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }
        /// <summary>
        /// pStError is ref, so the caller's text goes to the service and may come back changed.
        /// Communication errors and timeouts return 0 with the exception message instead of
        /// throwing.
        /// </summary>
        public int Procesar(object pDataIn, out object pDataOut, ref string pStError)
        {
            try
            {
                object[] MpDataIN = (object[])pDataIn;
                object[] pDataOutAux;
                int sw = com.Procesar(MpDataIN, out pDataOutAux, ref pStError);
                pDataOut = pDataOutAux;
                return sw;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                pDataOut = 0;
                pStError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                pDataOut = 0;
                pStError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }
        /// <summary>
        /// Same retry pattern as EjecutarSQL: one reconnect and one retry after a lost connection
        /// or a timeout, with other failures raised as a COMException.
        /// </summary>
        public int Progreso(object pDataIn, out object pDataOut, out string pStError)
        {
            try
            {
                object[] MpDataIN = (object[])pDataIn;
                object[] pDataOutAux;
                int sw = com.Progreso(MpDataIN, out pDataOutAux, out pStError);
                pDataOut = pDataOutAux;
                return sw;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] MpDataIN = (object[])pDataIn;
                object[] pDataOutAux;
                int sw = com.Progreso(MpDataIN, out pDataOutAux, out pStError);
                pDataOut = pDataOutAux;
                return sw;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] MpDataIN = (object[])pDataIn;
                object[] pDataOutAux;
                int sw = com.Progreso(MpDataIN, out pDataOutAux, out pStError);
                pDataOut = pDataOutAux;
                return sw;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }

        }

        /// <summary>
        /// Re-creates the channel from the last Set_Appserver arguments and replays the last
        /// ProgramLogin input, so it only works after both have been called once; otherwise
        /// g_host, g_port and g_data_in are still null. A login result of 1 is treated as
        /// failure and raised as a COMException carrying the server's error text.
        /// </summary>
        private void InicializaServer()
        {
            // Rebuilding the channel also releases the old one, because Set_Appserver calls
            // Dispose first.
            Set_Appserver(g_host, g_port);
            // ProgramLogin stores g_data_in again, which leaves it unchanged. Because ProgramLogin
            // returns 0 after a communication error or timeout, only a login the server itself
            // refuses can stop the caller's retry here.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Both arguments are kept so InicializaServer can rebuild the channel later. Each call
        /// first releases the previous channel through Dispose.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            //respaldo
            g_host = host;
            // Saved before the channel is built, so a later InicializaServer reuses these values
            // even if building the channel fails.
            g_port = port;
            // On the first call com is null and Dispose does nothing. Later calls close or abort
            // the previous channel before replacing it.
            Dispose();

            // Dispose later casts this channel to IClientChannel, so it must be a WCF client
            // channel proxy.
            com = new ServiceWrapper<IKNmIcchmWCF>(host, port).Channel;
        }
        void OnChannelFaulted(object sender, EventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// A faulted WCF channel is aborted because Close on a faulted channel throws; any other
        /// state is closed normally. com is not set back to null, so later calls still use the
        /// closed channel until Set_Appserver runs again.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }


    }
}
