/*
 * Builds what each test runs the service against. Each rig has its own temporary data folder
 * holding an application.properties and a SQLite database made from the schema shipped with the
 * service. Tests add ports and devices through Sql, then call Start, which joins a Controller and
 * a ControlListener and waits until the listener answers HTTP. Processes started with Spawn or
 * StartMeter are tracked and ended in Dispose after the service stops. The static helpers poll
 * with a deadline, find free ports and post to the control API. Test parallelization is turned off
 * because every rig shares the listener's fixed URI prefix and the socat device names.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RalvoZo.Data;
using RalvoZo.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvoZo.Tests
{
    /// <summary>
    /// A data folder made from the shipped schema and a sample application.properties, the
    /// controller and the control listener joined as MainForm joins them, and the processes
    /// (stand-in meters, socat lines) that a test starts.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        /// <summary>
        /// The same key is written as the cguid in the settings and sent as the Basic auth
        /// password, so the listener accepts the requests Post makes.
        /// </summary>
        public const string Key = "test-key";
        /// <summary>
        /// Charges a single 0.15 per kWh, with no fees and no split tariff.
        /// </summary>
        public const string FlatTariff = "{\"fullTariff\":0.15,\"fees\":{\"setup\":0.0,\"daily\":0.0},\"splitTariff\":{\"enabled\":false}}";
        public static readonly string Root = FindRoot();
        /// <summary>
        /// A new GUID for each rig keeps the database and settings of one test apart from the next.
        /// </summary>
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "ralvozo-" + Guid.NewGuid().ToString("N"));
        public Controller Controller;
        public ControlListener Listener;
        private readonly System.Collections.Generic.List<Process> _processes = new System.Collections.Generic.List<Process>();

        public Rig(string database = "test.db", string tariff = FlatTariff)
        {
            Directory.CreateDirectory(DataPath);
            // Settings are written before the schema runs. Only the settings carry the database
            // name, and Open always uses test.db.
            WriteSettings(database, tariff);
            // The whole schema file runs as one command.
            Sql(File.ReadAllText(Path.Combine(Root, "RalvoZo.Service", "schema.sql")));
        }

        public void WriteSettings(string database, string tariff)
        {
            File.WriteAllText(Path.Combine(DataPath, "application.properties"),
                string.Format("database: {0}\ncguid: {1}\ntariff: {2}\n", database, Key, tariff));
        }

        private Database Open()
        {
            // Each call makes a new connection, so Sql and Query open and close their own
            // connection every time.
            return new Database(Database.Type.SQLITE, "Data Source=" + Path.Combine(DataPath, "test.db") + ";Version=3");
        }

        /// <summary>Rows in the History table of a history logger's file.</summary>
        public static long CountHistory(string file)
        {
            var db = new Database(Database.Type.SQLITE, "Data Source=" + file + ";Version=3");
            db.Open();
            var command = db.getCommand();
            command.CommandText = "SELECT COUNT(*) FROM History";
            // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long.
            long count = (long)command.ExecuteScalar();
            db.Close();
            return count;
        }

        public void Sql(string sql, params object[] values)
        {
            var db = Open();
            db.Open();
            var command = db.getCommand();
            command.CommandText = sql;
            foreach (var value in values)
            {
                var parameter = command.CreateParameter();
                parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            command.ExecuteNonQuery();
            db.Close();
        }

        public DataRowCollection Query(string sql)
        {
            var db = Open();
            var table = new DataTable();
            db.Open();
            // The adapter fills the table before the connection closes, so the returned rows stay
            // readable afterwards.
            db.getAdapter(sql).Fill(table);
            db.Close();
            return table.Rows;
        }

        public void AddTcpPort(uint id, int port)
        {
            // Type 3 is used with the loopback host here, and the TCP port number is stored as the
            // PortName.
            Sql("INSERT INTO CommPorts (Id, PortName, Description, Type, Bits, Host) VALUES (?, ?, ?, 3, '', '127.0.0.1')",
                id, port.ToString(), "Port " + id);
        }

        public void AddMeter(uint id, uint portId, DeviceType type, string address)
        {
            Sql("INSERT INTO HardDevices (Id, Name, Type, Address, CommPortId) VALUES (?, ?, ?, ?, ?)",
                id, "Meter " + id, (int)type, address, portId);
        }

        public void Start()
        {
            Controller = new Controller(DataPath);
            // The listener takes the key from the controller's loaded settings, so it matches
            // whatever WriteSettings wrote.
            Listener = new ControlListener(Controller.Config.cguid);
            // Events are attached before either side starts, so no request can arrive before the
            // controller handles it.
            Controller.AttachListenerEvents(Listener);
            Assert.True(Controller.Start());
            Listener.Start(false);
            WaitForListener();
        }

        /// <summary>The listener starts listening on its own thread; a Stop before that would not end it.</summary>
        public static void WaitForListener()
        {
            // Posting with an empty key gets a 401 once the listener is answering. Until then the
            // connection fails with no response and the poll goes on.
            WaitFor(() => { try { return Post("service/service_status", null, "").Item1 == 401; } catch (WebException) { return false; } }, 10);
        }

        public void Stop()
        {
            // The events are detached before the listener stops and the controller stops last, the
            // reverse of Start.
            Controller.DetachListenerEvents(Listener);
            Listener.Stop();
            // Cleared so that Dispose, seeing no listener, does not stop the listener a second
            // time.
            Listener = null;
            Controller.Stop();
        }

        /// <summary>Starts the stand-in meter on a free port; the registers are "REGISTER=VALUE".</summary>
        public int StartMeter(string mode, params string[] registers)
        {
            int port = FreePort();
            // The meter program runs under mono and takes the mode, the port and each register
            // setting as separate arguments.
            Spawn("mono", string.Format("{0} {1} {2} {3}", Path.Combine(Root, "stubs/Meter/bin/Debug/net48/Meter.exe"), mode, port, string.Join(" ", registers)));
            // Returns only once a TCP connection succeeds, because the process may not be
            // listening yet when Spawn returns.
            WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10);
            return port;
        }

        public void Spawn(string file, string arguments)
        {
            _processes.Add(Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }));
        }

        /// <summary>Ends the processes of a file with SIGTERM, so that socat removes its link.</summary>
        public void Kill(string file)
        {
            // A null file ends every tracked process that is still running.
            foreach (var process in _processes.Where(p => !p.HasExited && (file == null || p.StartInfo.FileName == file)))
            {
                // The kill command sends SIGTERM by default, unlike Process.Kill.
                Process.Start("kill", process.Id.ToString()).WaitForExit();
                process.WaitForExit();
            }
        }

        /// <summary>Posts to the control API; returns the HTTP status and the body. A request with no answer times out.</summary>
        public static Tuple<int, string> Post(string address, string json = null, string key = Key, string contentType = "application/json")
        {
            var request = (HttpWebRequest)WebRequest.Create(ControlListener.UriPrefix + address);
            request.Method = "POST";
            request.Timeout = 10000;
            // The user name is xeauth and the password is the key, in Base64 as Basic auth
            // requires.
            request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("xeauth:" + key));
            byte[] body = Encoding.UTF8.GetBytes(json ?? "");
            // A null json sends an empty body with no content type.
            if (json != null) request.ContentType = contentType;
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
            }
            catch (WebException e) when (e.Response != null)
            {
                // For an error status such as 401, only the code is returned and the body is
                // empty.
                return Tuple.Create((int)((HttpWebResponse)e.Response).StatusCode, "");
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the system pick a free port, which is read back and released
            // for the caller.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The condition is checked once before the deadline is, so a condition already
                // true passes at once. A timeout fails the test through the assertion.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            try
            {
                // If Start was never called, nothing is stopped; if Stop already ran, only the
                // controller is stopped again.
                if (Listener != null) Stop();
                else if (Controller != null) Controller.Stop();
            }
            finally
            {
                // Runs even when stopping throws, so meter and socat processes never outlive the
                // test.
                Kill(null);
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "RalvoZo.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
