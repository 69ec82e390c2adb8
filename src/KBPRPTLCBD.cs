/*
 * Exposes a remote WCF service to COM clients through one COM-visible object, KBpRptlc.
 * Set_Appserver builds the shared channel from a host and port and must run before any other call.
 * ProgramLogin then sends the login array and remembers it for later reconnects. Each other method
 * turns COM variants such as DBNull or boxed arrays into the object[] shapes the contract needs,
 * calls the matching operation on the shared channel, and reports failures as COMException. On a
 * CommunicationException, several methods rebuild the channel and replay the stored login through
 * InicializaServer, then repeat the call once; the rest only report the error.
 */
using System;
using Midas;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KBpRptlcBD.ServiceReference;
using KactusDiscovery;

namespace KBpRptlcBD
{
    /// <summary>
    /// Fixed interface identifier that COM clients bind to; changing it, or the order of the
    /// members below, breaks clients built against the registered interface.
    /// </summary>
    [Guid("1053B32F-248B-43EF-83C9-419D45DF78DE")]
    [ComVisible(true)]
    public interface IReportGateway
    {
        /// <summary>
        /// Must be called before any other member: it stores host and port and creates the channel
        /// that every other call goes through.
        /// </summary>
        void Set_Appserver(string host, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        /// <summary>
        /// The remaining members pass boxed object arrays from COM through to the service operation
        /// of the same name.
        /// </summary>
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out  object pDataOUT, out string pStError);
    }

    /// <summary>
    /// ProgId is the name COM clients use to create the object, and AutoDual publishes every public
    /// method in a class interface for early and late binding, including the AS_ calls that
    /// IReportGateway does not declare.
    /// </summary>
    [ComVisible(true)]
    [ProgId("KBpRptlcBD.KBpRptlc")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("8A6CC223-0269-49D9-97AF-9AC631694A3F")]
    public class KBpRptlc : IReportGateway, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy shared by all calls. It is null until Set_Appserver runs, so an earlier
        /// call fails with a NullReferenceException that surfaces as a COMException whose text
        /// starts with the type name. It is replaced on each reconnect.
        /// </summary>
        private IKBpRptlcWCF com;
        /// <summary>
        /// Spanish notice that idle time was exceeded and the user must log in again; it is
        /// appended after the exception type name for timeouts and for the communication errors
        /// that are not retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Input of the most recent ProgramLogin call, kept so InicializaServer can log in again
        /// with the same data after the channel is rebuilt.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output and error text of the login replayed by InicializaServer; a failed replay raises
        /// g_Txterror as the COM error.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Host and port from the last Set_Appserver call, reused when InicializaServer rebuilds
        /// the channel.
        /// </summary>
        private string g_host;
        private string g_port;

        /// <summary>
        /// COM creation needs this public parameterless constructor; it opens no channel, so
        /// Set_Appserver must follow before any service call.
        /// </summary>
        public KBpRptlc()
        {

        }

        /// <summary>
        /// Reconnects after a communication failure: it rebuilds the channel on the stored host and
        /// port, then replays the stored login, so the retried call after it runs on the new
        /// channel. A fault raised by the login itself propagates as the COMException from
        /// ProgramLogin.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);

            // A login result of 1, which ProgramLogin also returns on a communication or timeout
            // error, is treated as failure and surfaces the error text to the COM caller.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                // On a failed replay the caller gets the login error text and the retried
                // operation is never sent.
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;

            // Every call replaces the channel; the previous one, most often faulted, is aborted.
            if (com != null) { ((IClientChannel)com).Abort(); }

            // The channel is the IKBpRptlcWCF proxy; casting it to IClientChannel, as the abort
            // above and Dispose do, works because WCF channel proxies implement that interface.
            com = new ServiceWrapper<IKBpRptlcWCF>(host, port).Channel;
        }

        /// <summary>
        /// Sends a delta of changes to the named provider; ErrorCount and OwnerData come back from
        /// the service through out and ref.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object pDataOut;

            try
            {
                // The retry path below repeats this call after a fresh login, so a request that
                // reached the server before the connection dropped can be applied twice. A timeout
                // is not retried, since the server may have applied the delta.
                pDataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, which COM interop marshals as a null
                // variant rather than an empty one.
                if (pDataOut == null) { return DBNull.Value; }

                return pDataOut;

            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so it must be caught first;
                // in the other order a server-side fault would start a reconnect and a second
                // attempt instead of being reported.
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {
                // Only one retry: an exception from InicializaServer or from the repeated call is
                // thrown inside this catch block, so it leaves the method without passing through
                // the handlers below.
                InicializaServer();

                pDataOut = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (pDataOut == null) { return DBNull.Value; }

                return pDataOut;
            }
            catch (global::System.TimeoutException e)
            {
                // The message is the exception's full type name with the inactivity notice joined
                // directly, with no space between them.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message, null);
            }
            catch (System.Exception e)
            {
                // Any other error keeps its type name and own message in the COM error text.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        /// <summary>
        /// Fetches up to Count records from the named provider. The COM arguments are normalized
        /// first because the contract needs a non-null command string and an object[] for Params.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            object[] parameters;

            if (CommandText == null) { CommandText = ""; }

            // Examples: a DBNull Params becomes "" and then the one-element array {""}; a scalar
            // such as 5 becomes {5}; an object[] is passed unchanged.
            if (Params is DBNull) { Params = ""; }

            if (Params is Object[] && !(Params is DBNull))
                parameters = (object[])Params;
            else
            {
                parameters = new object[1];
                parameters[0] = Params;
            }

            object pDataOut;

            try
            {

                pDataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);

                // The caller's Params comes back as an empty string; the array the service returns
                // through ref stays in the local parameters.
                Params = "";

                return pDataOut;

            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {

                InicializaServer();

                pDataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);

                Params = "";

                return pDataOut;
            }
            catch (global::System.TimeoutException)
            {
                // Unlike the other AS_ methods, a timeout here also reconnects and retries once,
                // with the same normalized arguments.
                InicializaServer();

                pDataOut = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref parameters, ref OwnerData);

                Params = "";

                return pDataOut;
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] parameters;

            // Any Data that is not DBNull is cast to object[] before the try, so a scalar fails
            // with an InvalidCastException that reaches COM unwrapped; null passes through as a
            // null array.
            if (!(Data is DBNull))
                parameters = (object[])Data;
            else
            {
                // DBNull is sent as the one-element array {""}.
                parameters = new object[1];
                parameters[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, parameters);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, parameters);
            }
            catch (global::System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message, null);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        /// <summary>
        /// Same pattern as AS_DataRequest: one reconnect and retry on a communication error, none
        /// on a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {

                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (global::System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message, null);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        /// <summary>
        /// OwnerData travels both ways by ref; the retry after a reconnect passes the value the
        /// caller supplied.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {

                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (global::System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message, null);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        /// <summary>
        /// Row is passed as received; the object[] known type on the contract lets an array variant
        /// go through.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {

            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {

                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (global::System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message, null);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        /// <summary>
        /// Runs CommandText on the provider with no retry: a communication failure is reported at
        /// once with only the WCF message, and the channel stays as it was.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);

            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message, null);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message, null);
            }
        }

        /// <summary>
        /// Logs in with an object[] received as a COM variant and returns the service's code
        /// together with its output array and error text.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the cast and the call, so InicializaServer replays this input even
                // when this login fails.
                g_data_in = p_data_in;

                // A non-array input throws InvalidCastException here; the last handler turns it
                // into a COMException.
                Object[] Parametros_entrada = (Object[])p_data_in;

                object[] Parametros_salida;

                int llRetorno = com.ProgramLogin(Parametros_entrada, out Parametros_salida, out p_txtError);

                p_data_out = Parametros_salida;

                return llRetorno;

            }
            catch (FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException e)
            {
                // Transport failures do not throw here: the method reports 1, a rejected login,
                // with the message in p_txtError and the integer 0 boxed as output.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;

            }
            catch (global::System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;

            }
            catch (System.Exception e)
            {
                // Unlike most other methods, this handler leaves the type name out of the COM
                // error text.
                throw new System.Runtime.InteropServices.COMException(e.Message, null);
            }
        }

        /// <summary>
        /// Sends an object[] to the service's Generic operation and returns its integer result and
        /// output array. DBNull becomes {""}, and any other value is cast before the try.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] l_DataIN;

            if (pDataIN is DBNull)
            {
                l_DataIN = new object[1];
                l_DataIN[0] = "";
            }
            else
            {
                l_DataIN = (Object[])pDataIN;
            }

            try
            {
                object[] l_DataOUT;

                int llRetorno = com.Generic(l_DataIN, out l_DataOUT);

                pDataOUT = l_DataOUT;

                return llRetorno;

            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException ex)
            {
                // Communication and timeout failures both end here with the inactivity notice and
                // no reconnect; this method leaves the channel as it was.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message, null);
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message, null);
            }
        }

        /// <summary>
        /// Returns the server's current date and time; all four handlers report errors without a
        /// retry, with the type name and text separated by two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message, null);
            }
        }

        /// <summary>
        /// Passes the program code string to the service and returns nothing; errors are reported
        /// the same way as in BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message, null);
            }
        }

        /// <summary>
        /// Sends the program array with the parameter, user type and user code strings and returns
        /// the service's array through pDataOUT. The cast is inside the try, so a non-array input
        /// becomes a COMException that starts with "System.InvalidCastException".
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] l_DataIN = (Object[])pArrPrograma;
                object[] l_DataOUT;

                com.BuscarPathProgramaArreglo(l_DataIN, pStParams, pStTipUsua, pStCodUsua, out l_DataOUT);
                pDataOUT = l_DataOUT;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message, null);
            }
        }

        /// <summary>
        /// Returns the service's integer result for the given array, with no retry on any failure.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] l_DataIN = (Object[])pDataIN;

                return com.GenerarRMT(l_DataIN);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message, null);
            }
        }

        /// <summary>
        /// Sends the given array to the service; a non-array input or any failure becomes a
        /// COMException, with no retry.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] l_DataIN = (Object[])pDataIN;

                com.AsignaEmpresa(l_DataIN);

            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message, null);
            }
        }

        /// <summary>
        /// Sends an object[] request and returns the service's integer result, with its output
        /// array in pDataOUT and error text in pStError.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] l_DataIN;
            object[] l_DataOUT;

            int llRetorno;

            try
            {
                l_DataIN = (Object[])pDataIN;
                llRetorno = com.EjecutarSQL(l_DataIN, out l_DataOUT, out pStError);
                pDataOUT = l_DataOUT;
                return llRetorno;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message, null);
            }
            catch (global::System.ServiceModel.CommunicationException)
            {
                // Reconnects and runs the statement once more. A statement that ran before the
                // connection failed may execute twice. A timeout is not retried, since the server
                // may have run the statement.
                InicializaServer();
                l_DataIN = (Object[])pDataIN;
                // This second call assigns pDataOUT and pStError on the retry path; if it fails,
                // the exception leaves the method unwrapped.
                llRetorno = com.EjecutarSQL(l_DataIN, out l_DataOUT, out pStError);
                pDataOUT = l_DataOUT;
                return llRetorno;
            }
            catch (global::System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message, null);
            }
            catch (System.Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message, null);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Ends the session channel: a faulted channel is aborted because Close on a faulted WCF
        /// channel throws, while a healthy one is closed in an orderly way.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;

                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }
    }
}
