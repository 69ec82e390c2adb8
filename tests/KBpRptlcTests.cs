using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace KBpRptlcBD.Tests
{
    public class KBpRptlcTests : IClassFixture<AppServerProcess>
    {
        private readonly AppServerProcess server;

        public KBpRptlcTests(AppServerProcess server)
        {
            this.server = server;
        }

        /// <summary>
        /// Takes the server as a parameter so tests with a server of their own can use it. Any
        /// return other than 0 fails the test.
        /// </summary>
        private KBpRptlc Login(AppServerProcess appServer)
        {
            KBpRptlc component = new KBpRptlc();
            component.Set_Appserver("localhost", appServer.Port);
            Assert.Equal(0, component.ProgramLogin(new object[] { "ana" }, out object login, out string error));
            return component;
        }

        /// <summary>
        /// The first element is the statement and the rest fill its ? placeholders in order. A
        /// nonzero return or a non-empty error fails the test. Rows come back as an object[] of
        /// object[].
        /// </summary>
        private static object[] Sql(KBpRptlc component, params object[] statement)
        {
            Assert.Equal(0, component.EjecutarSQL(statement, out object rows, out string error));
            Assert.Equal("", error);
            return (object[])rows;
        }

        /// <summary>
        /// Runs a call that inserts into late_t, whose trigger keeps the server busy for seconds,
        /// on a channel that times out after half a second as it would after a minute's work, and
        /// returns the rows of late_t once the server is done. A server of its own is used, read
        /// through a session opened before: the stand-in opens no new session for a while after
        /// a timed-out call.
        /// </summary>
        private object[] RowsAfterATimeout(string expected, Action<KBpRptlc> insertIntoLate)
        {
            using AppServerProcess lateServer = new AppServerProcess();
            using KBpRptlc late = Login(lateServer), reader = Login(lateServer);
            Sql(late, "create table late_t (a integer)");
            // The recursive count to ten million runs on every insert and keeps SQLite busy well
            // past half a second. The next line reads the component's private com field as an
            // IContextChannel and sets that half-second OperationTimeout.
            Sql(late, "create trigger late_slow after insert on late_t begin with recursive c(x) as (select 1 union all select x + 1 from c where x < 10000000) select count(*) from c; end");
            ((IContextChannel)typeof(KBpRptlc).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(late)).OperationTimeout = TimeSpan.FromSeconds(0.5);

            // Callers pass different expected prefixes: EjecutarSQL puts two spaces between the
            // exception type and its text, while AS_ApplyUpdates puts none.
            Assert.StartsWith(expected, Assert.Throws<COMException>(() => insertIntoLate(late)).Message);
            return Sql(reader, "select * from late_t");
        }

        [Fact]
        public void ProgramLogin_AcceptsAUserAndRejectsAnEmptyOne()
        {
            using KBpRptlc component = new KBpRptlc();
            component.Set_Appserver("localhost", server.Port);

            // An empty name gives 1 and the server's message unchanged.
            Assert.Equal(1, component.ProgramLogin(new object[] { "" }, out object rejected, out string error));
            Assert.Equal("El usuario no es válido", error);

            Assert.Equal(0, component.ProgramLogin(new object[] { "ana" }, out object accepted, out error));
            // The accepted login outputs the array sent back by the server, which holds just the
            // user name.
            Assert.Equal(new object[] { "ana" }, accepted);
            Assert.Equal("", error);
        }

        [Fact]
        public void EjecutarSQL_RunsStatementsWithParametersAndReportsErrors()
        {
            using KBpRptlc component = Login(server);
            Sql(component, "create table sql_t (a integer, b text)");
            Sql(component, "insert into sql_t values (?, ?)", 1, "uno");
            // A null parameter reaches SQLite as NULL.
            Sql(component, "insert into sql_t values (?, ?)", 2, null);

            // SQLite integers come back as long, and NULL comes back as null rather than DBNull.
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, null } }, Sql(component, "select * from sql_t order by a"));

            // A SQLite error is not thrown: the call returns 1, the message and an empty row
            // array.
            Assert.Equal(1, component.EjecutarSQL(new object[] { "select * from sql_missing" }, out object rows, out string error));
            Assert.Contains("no such table: sql_missing", error);
            Assert.Empty((object[])rows);

            // The timed-out insert still lands, so exactly one row is found afterwards.
            Assert.Single(RowsAfterATimeout("System.TimeoutException  El tiempo", late => late.EjecutarSQL(new object[] { "insert into late_t values (1)" }, out _, out _)));
        }

        [Fact]
        public void AS_GetRecords_ReadsTheProviderTableUpToCount()
        {
            using KBpRptlc component = Login(server);
            Sql(component, "create table rec_t (a integer)");
            Sql(component, "insert into rec_t values (1), (2), (3)");
            // parameters goes in as DBNull, and the call is expected to leave an empty string in
            // it.
            object parameters = DBNull.Value, owner = null;

            // Count 0 means no limit, and a null CommandText reads the whole table named by
            // ProviderName, giving 3 rows.
            object all = component.AS_GetRecords("rec_t", 0, out int recsOut, 0, null, ref parameters, ref owner);
            Assert.Equal(3, ((object[])all).Length);
            Assert.Equal(3, recsOut);
            Assert.Equal("", parameters);

            // With Count 2, reading stops after two rows, so the descending query yields 3 then 2,
            // and RecsOut is 2.
            object two = component.AS_GetRecords("rec_t", 2, out recsOut, 0, "select a from rec_t order by a desc", ref parameters, ref owner);
            Assert.Equal(new object[] { new object[] { 3L }, new object[] { 2L } }, two);
            Assert.Equal(2, recsOut);
        }

        [Fact]
        public void AS_ApplyUpdates_InsertsRowsAndCountsFailures()
        {
            using KBpRptlc component = Login(server);
            Sql(component, "create table upd_t (a integer primary key, b text)");
            object owner = null;

            object result = component.AS_ApplyUpdates("upd_t", new object[] { new object[] { 1, "x" }, new object[] { 2, "y" } }, 0, out int errors, ref owner);
            // With no failures the server returns null, which reaches the caller as DBNull.Value.
            Assert.Equal(DBNull.Value, result);
            Assert.Equal(0, errors);
            Assert.Equal(2, Sql(component, "select * from upd_t").Length);

            // Key 1 already exists, so that row fails while row 3 still goes in. Rows are applied
            // one at a time, giving one error and three rows in all.
            result = component.AS_ApplyUpdates("upd_t", new object[] { new object[] { 1, "z" }, new object[] { 3, "w" } }, 0, out errors, ref owner);
            Assert.Equal(1, errors);
            Assert.Contains("constraint", (string)((object[])result)[0], StringComparison.OrdinalIgnoreCase);
            Assert.Equal(3, Sql(component, "select * from upd_t").Length);

            // The timed-out update is applied anyway, leaving one row in late_t.
            Assert.Single(RowsAfterATimeout("System.TimeoutExceptionEl tiempo", late => late.AS_ApplyUpdates("late_t", new object[] { new object[] { 1 } }, 0, out _, ref owner)));
        }

        [Fact]
        public void AS_Execute_ReturnsTheRowsChanged()
        {
            using KBpRptlc component = Login(server);
            Sql(component, "create table exe_t (a integer)");
            Sql(component, "insert into exe_t values (1), (2), (3)");
            object parameters = null, owner = null;

            // The count of deleted rows, here 2 and 3, comes back through parameters.
            component.AS_Execute("exe_t", "delete from exe_t where a > 1", ref parameters, ref owner);

            Assert.Equal(2, parameters);
        }

        [Fact]
        public void AS_GetProviderNamesAndParams_DescribeTheTables()
        {
            using KBpRptlc component = Login(server);
            Sql(component, "create table names_t (id integer, name text)");
            object owner = null;

            // The provider names arrive as one comma-joined string.
            Assert.Contains("names_t", ((string)component.AS_GetProviderNames()).Split(','));
            // Column names come back in the order the table declares them.
            Assert.Equal(new object[] { "id", "name" }, component.AS_GetParams("names_t", ref owner));
        }

        [Fact]
        public void AS_DataAndRowRequest_ReturnWhatWasSent()
        {
            using KBpRptlc component = Login(server);
            object owner = null;

            Assert.Equal(new object[] { 1, "dos" }, component.AS_DataRequest("p", new object[] { 1, "dos" }));
            // DBNull sent as Data arrives as an array holding one empty string.
            Assert.Equal(new object[] { "" }, component.AS_DataRequest("p", DBNull.Value));
            Assert.Equal(new object[] { "fila", 7 }, component.AS_RowRequest("p", new object[] { "fila", 7 }, 0, ref owner));
        }

        [Fact]
        public void AsignaEmpresaAndGeneric_CarryTheSessionState()
        {
            using KBpRptlc component = Login(server);
            component.AsignaEmpresa(new object[] { "emp1" });

            // Generic returns the input's length and outputs the session's user and company ahead
            // of the input.
            Assert.Equal(2, component.Generic(new object[] { "x", 5 }, out object output));
            Assert.Equal(new object[] { "ana", "emp1", "x", 5 }, output);

            // A DBNull input counts as one element, an empty string.
            Assert.Equal(1, component.Generic(DBNull.Value, out output));
            Assert.Equal(new object[] { "ana", "emp1", "" }, output);
        }

        [Fact]
        public void ServerServices_ReachTheServer()
        {
            using KBpRptlc component = Login(server);

            // The server's clock is only required to lie within a minute of the test's clock.
            Assert.InRange(component.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            component.ActualizarSalidas("PRG01");
            // The server logs to its own output, which AppServerProcess reads in the background,
            // so this polls for up to five seconds.
            for (int i = 0; i < 50 && !server.Output.Contains("PRG01"); i++) { Thread.Sleep(100); }
            Assert.Contains("PRG01 por ana", server.Output);

            component.BuscarPathProgramaArreglo(new object[] { "nomina" }, "", "", "ana", out object paths);
            Assert.EndsWith("/nomina.exe", (string)((object[])paths)[0]);

            Assert.Equal(3, component.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void AFault_ReachesTheCallerAsCOMException()
        {
            using KBpRptlc component = new KBpRptlc();
            component.Set_Appserver("localhost", server.Port);

            // Without ProgramLogin the server faults, and the fault's message surfaces unchanged
            // as a COMException.
            COMException e = Assert.Throws<COMException>(() => component.GenerarRMT(new object[] { 1 }));
            Assert.Equal("La sesión no ha sido iniciada", e.Message);
        }

        [Fact]
        public void ADroppedChannel_IsRetriedAfterLoggingInAgainOnlyWhereTheCallRetries()
        {
            using AppServerProcess ownServer = new AppServerProcess();
            using KBpRptlc component = Login(ownServer);
            // Restarting drops the component's channel and clears the server's sessions and
            // database.
            ownServer.Restart();

            // Generic does not retry: its message starts with the WCF exception type and ends with
            // the request to log in again.
            COMException e = Assert.Throws<COMException>(() => component.Generic(new object[] { "x" }, out object output));
            Assert.StartsWith("System.ServiceModel.", e.Message);
            Assert.EndsWith("El tiempo de inactividad ha sido superado, por favor ingrese nuevamente", e.Message);

            // EjecutarSQL does retry: it logs in again and answers from the new server.
            Assert.Equal(new object[] { new object[] { 1L } }, Sql(component, "select 1"));
        }
    }
}
