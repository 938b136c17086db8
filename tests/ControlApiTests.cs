using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RalvoZo.Data;
using Xunit;

namespace RalvoZo.Tests
{
    /// <summary>
    /// The control API on localhost:9022, through ControlListener and Controller joined as
    /// MainForm joins them.
    /// </summary>
    public class ControlApiTests
    {
        private static Rig MeterRig(string mode = "tcp")
        {
            var rig = new Rig();
            rig.AddTcpPort(1, rig.StartMeter(mode, "63=12345"));
            rig.Start();
            // The port's first probe finds the meter and takes the worker out of its error state.
            Rig.WaitFor(() => rig.Controller.Statistics[1].State == WorkerState.Running, 10);
            return rig;
        }

        private static string Read(uint port, uint device)
        {
            return Rig.Post("device/device_read", string.Format("{{\"port\":{0},\"id\":{1},\"address\":\"1\",\"type\":1}}", port, device)).Item2;
        }

        [Fact]
        public void Service_StatusStopStartRestart()
        {
            using (var rig = new Rig())
            {
                rig.Start();
                Assert.Contains("RUNNING", Rig.Post("service/service_status").Item2);
                Assert.Contains("Service stopped.", Rig.Post("service/service_stop").Item2);
                Assert.Contains("STOPPED", Rig.Post("service/service_status").Item2);
                Assert.Contains("\"code\":301", Rig.Post("service/service_stop").Item2);
                Assert.Contains("Service started.", Rig.Post("service/service_start").Item2);
                Assert.Contains("Service restarted.", Rig.Post("service/service_restart").Item2);
                Assert.True(rig.Controller.Statistics.ContainsKey(0));

                // A start that fails once the database worker is registered leaves nothing behind.
                Rig.Post("service/service_stop");
                rig.Sql("ALTER TABLE CommPorts RENAME TO Gone");
                Rig.Post("service/service_start");
                Assert.Contains("STOPPED", Rig.Post("service/service_status").Item2);
                rig.Sql("ALTER TABLE Gone RENAME TO CommPorts");
                Assert.Contains("Service started.", Rig.Post("service/service_start").Item2);
                Assert.Contains("RUNNING", Rig.Post("service/service_status").Item2);
            }
        }

        [Fact]
        public void Settings_ReloadGivesTheDatabaseWorkerTheNewTariff()
        {
            using (var rig = MeterRig())
            {
                rig.Sql("INSERT INTO HardDevices (Id, Name, Type, ParentId) VALUES (10, 'A', 1, 1)");
                // A blank line between keys does not end the file.
                File.WriteAllText(Path.Combine(rig.DataPath, "application.properties"),
                    "database: test.db\ncguid: " + Rig.Key + "\n\ntariff: " + Rig.FlatTariff.Replace("0.15", "0.5") + "\n");

                Assert.Contains("Configuration reloaded.", Rig.Post("settings/set_settings").Item2);
                Assert.Contains("Read request sent.", Read(1, 1));

                Rig.WaitFor(() => rig.Query("SELECT * FROM History").Count == 1, 10);
                Assert.Equal(1234.5 * 0.5, (double)rig.Query("SELECT Cost FROM History")[0]["Cost"], 6);
            }
        }

        [Fact]
        public void System_ListsTheSerialPorts()
        {
            using (var rig = new Rig())
            {
                rig.Spawn("socat", "pty,raw,echo=0,link=/dev/ttyUSB56 pty,raw,echo=0");
                Rig.WaitFor(() => File.Exists("/dev/ttyUSB56"), 10);
                rig.Start();

                var answer = LitJson.JsonMapper.ToObject(Rig.Post("system").Item2);

                Assert.Contains("/dev/ttyUSB56", answer["data"].Cast<LitJson.JsonData>().Select(p => (string)p["name"]));
                Assert.Equal(answer["data"].Count, (int)answer["total"]);
            }
        }

        [Fact]
        public void Ports_AddUpdateDeleteStartRestartAndStopTheirWorker()
        {
            using (var rig = new Rig())
            {
                rig.Start();
                const string port = "{{\"port\":{{\"Id\":7,\"PortName\":\"5020\",\"Description\":\"{0}\",\"Type\":3,\"Host\":\"127.0.0.1\"}}}}";

                Assert.Contains("Added communication port [ID: 7].", Rig.Post("ports/port_add", string.Format(port, "Added")).Item2);
                Assert.Equal("Added", rig.Controller.Statistics[7].Description);
                Assert.Contains("Updated communication port [ID: 7].", Rig.Post("ports/port_update", string.Format(port, "Updated")).Item2);
                Assert.Equal("Updated", rig.Controller.Statistics[7].Description);
                Assert.Contains("Deleted communication port [ID: 7].", Rig.Post("ports/port_delete", "{\"id\":7}").Item2);
                Assert.False(rig.Controller.Statistics.ContainsKey(7));
                Assert.Contains("Error updating communication port.", Rig.Post("ports/port_update", string.Format(port, "Gone")).Item2);
            }
        }

        [Fact]
        public void Worker_PauseAndResume()
        {
            using (var rig = MeterRig())
            {
                Assert.Contains("Communication worker [ID: 1] paused.", Rig.Post("worker/worker_pause", "{\"id\":1}").Item2);
                Assert.Equal(WorkerState.Paused, rig.Controller.Statistics[1].State);
                Assert.Contains("Error sending the read request.", Read(1, 1));

                Assert.Contains("Communication worker [ID: 1] resumed.", Rig.Post("worker/worker_resume", "{\"id\":1}").Item2);
                Assert.Equal(WorkerState.Running, rig.Controller.Statistics[1].State);
            }
        }

        [Fact]
        public void Device_ReadSavesAtOnceAndResetAndCommandAnswer()
        {
            using (var rig = MeterRig("tcp"))
            {
                Assert.Contains("Read request sent.", Read(1, 1));
                Rig.WaitFor(() => rig.Query("SELECT * FROM Datalog").Count == 1, 10);
                Assert.Contains("\"ActiveEnergy\":1234.5", (string)rig.Query("SELECT Payload FROM Datalog")[0]["Payload"]);

                Assert.Contains("Reset request sent.", Rig.Post("device/device_reset", "{\"port\":1,\"address\":\"1\",\"type\":1}").Item2);
                Assert.Contains("Command sent.", Rig.Post("device/device_command", "{\"port\":1,\"address\":\"1\",\"type\":1,\"payload\":\"x\"}").Item2);
            }
        }

        [Fact]
        public void Logger_WritesItsFileAndResumesIntoItAfterAWorkerRestart()
        {
            using (var rig = MeterRig())
            {
                string datalog = Path.Combine(rig.DataPath, "datalog");
                Func<long> rows = () => Rig.CountHistory(Directory.GetFiles(datalog).Single());

                Assert.Contains("Historic data logger started.", Rig.Post("logger/logger_start",
                    "{\"port\":1,\"device\":3,\"type\":1,\"address\":\"1\",\"input\":0,\"interval\":1}").Item2);
                Rig.WaitFor(() => Directory.GetFiles(datalog).Length == 1 && rows() == 1, 15);

                // A port update restarts the worker: the logger is paused, then resumed into its
                // last file.
                Assert.Contains("Updated", Rig.Post("ports/port_update", string.Format(
                    "{{\"port\":{{\"Id\":1,\"PortName\":\"{0}\",\"Description\":\"Port 1\",\"Type\":3,\"Host\":\"127.0.0.1\"}}}}",
                    rig.Query("SELECT PortName FROM CommPorts")[0]["PortName"])).Item2);
                rig.Controller.SetWorkerError(1, false);
                Rig.WaitFor(() => rows() == 2, 15);
                Assert.Single(Directory.GetFiles(datalog));

                Assert.Contains("Historic data logger stopped.", Rig.Post("logger/logger_stop", "{\"port\":1,\"log\":1}").Item2);
                Assert.Equal((long)HistoryLoggerStatus.stopped, rig.Query("SELECT Status FROM HistoryLogs")[0]["Status"]);
            }
        }

        [Fact]
        public void Mistakes_WrongKeyUnknownModuleUnknownWorker()
        {
            using (var rig = new Rig())
            {
                rig.Start();
                Assert.Equal(401, Rig.Post("service/service_status", null, "wrong").Item1);
                Assert.Equal("{\"success\":false,\"message\":\"Bad request.\",\"code\":400}", Rig.Post("nothing/service_status").Item2);
                Assert.Contains("\"code\":303", Rig.Post("worker/worker_pause", "{\"id\":99}").Item2);
                Assert.Contains("communication worker [ID: 99] not found.", Rig.Post("worker/worker_pause", "{\"id\":99}").Item2);
                Assert.Contains("Bad request.", Rig.Post("worker/worker_pause", "{\"id\":").Item2);
                Assert.Contains("Bad request.", Rig.Post("worker/worker_pause", "{\"port\":99}").Item2);
                Assert.Contains("not found.", Rig.Post("worker/worker_pause", "{\"id\":99}", Rig.Key, "application/json; charset=utf-8").Item2);
            }
        }

        [Fact]
        public void PortWatching_ASerialPortThatComesAndGoesClearsAndSetsItsWorkersError()
        {
            using (var rig = new Rig())
            {
                rig.Sql("INSERT INTO CommPorts (Id, PortName, Description, Type, Baudrate, Bits) VALUES (2, '/dev/ttyUSB57', 'Serial', 1, 9600, '8;n;One')");
                rig.Start();
                Assert.Equal(WorkerState.Error, rig.Controller.Statistics[2].State);

                rig.Spawn("socat", "pty,raw,echo=0,link=/dev/ttyUSB57 pty,raw,echo=0");
                Rig.WaitFor(() => rig.Controller.Statistics[2].State == WorkerState.Running, 10);

                rig.Kill("socat");
                Rig.WaitFor(() => rig.Controller.Statistics[2].State == WorkerState.Error, 10);
            }
        }

        [Fact]
        public void PortWatching_ATcpPortThatCannotBeProbedStaysInErrorAndTheNextIsProbed()
        {
            using (var rig = new Rig())
            {
                rig.Sql("INSERT INTO CommPorts (Id, PortName, Description, Type, Host) VALUES (1, 'x', 'No port number', 3, '127.0.0.1')");
                rig.AddTcpPort(2, rig.StartMeter("tcp"));
                rig.Start();

                Rig.WaitFor(() => rig.Controller.Statistics[2].State == WorkerState.Running, 10);
                Assert.Equal(WorkerState.Error, rig.Controller.Statistics[1].State);
            }
        }

        [Fact]
        public void KeptQueues_PendingTasksAreWrittenAtStopAndTakenUpAtStart()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (var rig = new Rig())
            {
                int port = ((IPEndPoint)silent.LocalEndpoint).Port;
                rig.AddTcpPort(1, port);
                // A save task left by an earlier run.
                var saved = new SyncQueue<SaveDataTask>();
                saved.Send(new SaveDataTask { Date = DateTime.Now, CommPortId = 1, DeviceId = 9, DeviceType = DeviceType.ContaxDt,
                    DeviceAddress = "9", Payload = PayloadSerializer<RalvoZo.Data.Payload.ContaxParams>.Serialize(new RalvoZo.Data.Payload.ContaxParams { Pulses = new uint[] { 42 } }) });
                Directory.CreateDirectory(Path.Combine(rig.DataPath, "tasks"));
                saved.Serialize(Path.Combine(rig.DataPath, "tasks", "wkdb-00000.dat"));
                rig.Start();
                Rig.WaitFor(() => rig.Query("SELECT * FROM Datalog WHERE DeviceId = 9").Count == 1, 10);

                // Reads behind one that the silent port holds up are pending at the stop.
                Rig.WaitFor(() => rig.Controller.Statistics[1].State == WorkerState.Running, 10);
                for (uint device = 1; device <= 3; device++) Read(1, device);
                Thread.Sleep(500);
                rig.Stop();
                Assert.Equal(2, new SyncQueue<ReadPortTask>(Path.Combine(rig.DataPath, "tasks", "wkcp-00001.dat")).Count);

                // With a meter on the port, the next start reads them.
                silent.Stop();
                rig.Sql("UPDATE CommPorts SET PortName = ?", rig.StartMeter("tcp", "63=12345").ToString());
                rig.Start();
                Rig.WaitFor(() => rig.Query("SELECT * FROM Datalog WHERE DeviceId IN (2, 3)").Count == 2, 15);
            }
        }
    }
}
