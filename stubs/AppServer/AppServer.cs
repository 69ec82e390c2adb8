// Stand-in for the application server, which can't be had here: serves IKBpRptlcWCF over net.tcp
// on this machine and computes every answer from what the caller sends, on one SQLite in-memory
// database. Any non-empty user may log in: a sign-in service is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using KBpRptlcBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class AppServer : IKBpRptlcWCF
    {
        private static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");

        private string user;
        private string company;

        public static void Main(string[] args)
        {
            string address = "net.tcp://localhost:" + args[0] + "/IKBpRptlcWCF";
            Db.Open();
            ServiceHost host = new ServiceHost(typeof(AppServer));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKBpRptlcWCF), new NetTcpBinding(SecurityMode.None), address);
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesBehavior(operation));
            }
            host.Open();
            foreach (ChannelDispatcher dispatcher in host.ChannelDispatchers) { dispatcher.ErrorHandlers.Add(new FaultReply()); }
            Console.WriteLine("AppServer listening on " + address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Mono's formatter hands the serializer no known types, so an object[] inside an object
        /// would not serialize: each operation's serializer gets the types its contract method declares.
        /// </summary>
        private class KnownTypesBehavior : DataContractSerializerOperationBehavior
        {
            private readonly Type[] declared;

            public KnownTypesBehavior(OperationDescription operation) : base(operation)
            {
                declared = operation.SyncMethod.GetCustomAttributes(typeof(ServiceKnownTypeAttribute), false)
                    .Select(a => ((ServiceKnownTypeAttribute)a).Type).ToArray();
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return base.CreateSerializer(type, name, ns, (knownTypes ?? new Type[0]).Concat(declared).ToList());
            }
        }

        /// <summary>
        /// Mono sends no reply for an error unless it is given a fault that names the request it
        /// answers: each error reaches the caller as a fault carrying its message.
        /// </summary>
        private class FaultReply : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                return true;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                fault = Message.CreateMessage(version, new FaultException(error.Message, new FaultCode("Sender")).CreateMessageFault(), "http://kactus/fault");
                fault.Headers.RelatesTo = OperationContext.Current.IncomingMessageHeaders.MessageId;
            }
        }

        private void CheckLogin()
        {
            if (user == null) { throw new FaultException("La sesión no ha sido iniciada"); }
        }

        private static T Run<T>(string sql, IEnumerable<object> args, Func<SqliteCommand, T> run)
        {
            lock (Db)
            {
                using (SqliteCommand command = new SqliteCommand(sql, Db))
                {
                    foreach (object arg in args) { command.Parameters.Add(new SqliteParameter { Value = arg ?? DBNull.Value }); }
                    return run(command);
                }
            }
        }

        /// <summary>Each row as an object[] of its values, at most max of them when max > 0.</summary>
        private static object[] Rows(string sql, IEnumerable<object> args, int max)
        {
            return Run(sql, args, command =>
            {
                List<object> rows = new List<object>();
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while ((max <= 0 || rows.Count < max) && reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                    }
                }
                return rows.ToArray();
            });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string name = pDataIN == null || pDataIN.Length == 0 ? "" : Convert.ToString(pDataIN[0]);
            if (name == "")
            {
                pDataOUT = new object[0];
                pStError = "El usuario no es válido";
                return 1;
            }
            user = name;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = Convert.ToString(pDataIN[0]);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Console.WriteLine("Salida del programa " + pStCodProg + " por " + user);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(code => (object)Path.GetFullPath(code + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            try
            {
                pDataOUT = Rows((string)pDataIN[0], pDataIN.Skip(1), 0);
                pStError = "";
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            object[] rows = Rows(CommandText == "" ? "select * from " + ProviderName : CommandText, new object[0], Count);
            RecsOut = rows.Length;
            return rows;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            Params = Run(CommandText, new object[0], command => command.ExecuteNonQuery());
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            List<object> errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Rows("insert into " + ProviderName + " values (" + string.Join(", ", row.Select(v => "?")) + ")", row, 0);
                }
                catch (SqliteException e)
                {
                    errors.Add(e.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            return string.Join(",", Rows("select name from sqlite_master where type = 'table'", new object[0], 0).Select(row => ((object[])row)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Rows("pragma table_info(" + ProviderName + ")", new object[0], 0).Select(row => ((object[])row)[1]).ToArray();
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            return Row;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            return Data;
        }
    }
}
