/*
 * Runs the service's scheduled reads against local meter processes and checks what they write to
 * the database. The first test reads three meters on one TCP port and traces the energy and cost
 * of four child devices into History. The second reads meters over RTU and ASCII serial lines made
 * by socat. The third points a meter at a listener that never answers, to check that the read is
 * retried without being counted as an error and without writing data.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using RalvoZo.Data;
using Xunit;

namespace RalvoZo.Tests
{
    public class ReadingTests
    {
        [Fact]
        public void ScheduledRead_SavesDatalogAndEachChildsHistory()
        {
            using (var rig = new Rig())
            {
                // 230.5 V (float 0x43668000 in registers 0-1), 1500 pulses on input 1 (registers
                // 2-3), 1234.5 kWh (registers 62-63, in tenths), a power factor of -0.5 (register
                // 91, signed thousandths).
                int port = rig.StartMeter("tcp", "0=17254", "1=32768", "3=1500", "63=12345", "91=65036");
                // Port 1 is a TCP port on the loopback host, at the port the meter process listens
                // on.
                rig.AddTcpPort(1, port);
                // The three meters share port 1 and are told apart by the addresses 1, 2 and 3.
                rig.AddMeter(1, 1, DeviceType.triphasicAnret, "1");
                rig.AddMeter(2, 1, DeviceType.contaxNet, "2");
                rig.AddMeter(3, 1, DeviceType.monophasicContaxRN, "3");
                // Child 10 carries on from its last History row; child 11 has none and starts from
                // its offset energy; child 12 counts pulses: 100 + (1500 - 1000) / 500 = 101 kWh,
                // and child 13, whose count started above the meter's, 100 + (1500 - 2000) / 500 = 99.
                rig.Sql("INSERT INTO HardDevices (Id, Name, Type, ParentId, Input, OffsetEnergy) VALUES (10, 'A', 1, 1, 0, 0), (11, 'B', 1, 1, 0, 1000)");
                // Children 12 and 13 read input 1 of meter 2, and each turns its pulses into
                // energy at 500 pulses per kWh.
                rig.Sql("INSERT INTO HardDevices (Id, Name, Type, ParentId, Input, OffsetCount, OffsetEnergy, PulseKW) VALUES (12, 'C', 9, 2, 1, 1000, 100, 500), (13, 'D', 9, 2, 1, 2000, 100, 500)");
                rig.Sql("INSERT INTO History (Date, DeviceId, Address, Energy, Cost) VALUES ('2026-01-01 00:00:00', 10, '1', 1200, 10)");

                rig.Start();
                // Five History rows means the one inserted above plus one for each of the four
                // children, and three Datalog rows means one for each meter.
                Rig.WaitFor(() => rig.Query("SELECT * FROM History").Count == 5 && rig.Query("SELECT * FROM Datalog").Count == 3, 20);

                var log = rig.Query("SELECT * FROM Datalog WHERE DeviceId = 1")[0];
                Assert.Contains("\"Voltage\":230.5", (string)log["Payload"]);
                Assert.Contains("\"ActiveEnergy\":1234.5", (string)log["Payload"]);
                Assert.Contains("\"Pulses\":[", (string)rig.Query("SELECT * FROM Datalog WHERE DeviceId = 2")[0]["Payload"]);
                // Id > 1 leaves out the row inserted before the start, which is the first row in
                // the table.
                var rows = rig.Query("SELECT DeviceId, Energy, Cost FROM History WHERE Id > 1 ORDER BY DeviceId");
                Assert.Equal(new[] { 1234.5, 1234.5, 101.0, 99.0 }, rows.Cast<System.Data.DataRow>().Select(r => (double)r["Energy"]));
                // For child 10 the result is 10 + 34.5 × 0.15 = 15.175 under the flat tariff.
                Assert.Equal(10 + 34.5 * 0.15, (double)rows[0]["Cost"], 6);
                Assert.Equal(234.5 * 0.15, (double)rows[1]["Cost"], 6);
                // Child 12 starts from its offset energy of 100, so 101 kWh is 1 kWh used, which
                // costs 0.15.
                Assert.Equal(1 * 0.15, (double)rows[2]["Cost"], 6);
                Assert.Contains("\"PowerFactor\":-0.5", (string)rig.Query("SELECT * FROM Datalog WHERE DeviceId = 3")[0]["Payload"]);
                // The statistics entry after the database worker's must count three data results,
                // one for each meter on the port.
                Assert.Equal(3u, rig.Controller.Statistics[1].DataCount);
            }
        }

        [Fact]
        public void ScheduledRead_OverRtuAndAsciiSerialLines()
        {
            using (var rig = new Rig())
            {
                // Each line is a socat pseudo-terminal joined to a stand-in meter.
                rig.Spawn("socat", "pty,raw,echo=0,link=/dev/ttyUSB61 tcp:127.0.0.1:" + rig.StartMeter("rtu", "63=100"));
                rig.Spawn("socat", "pty,raw,echo=0,link=/dev/ttyUSB62 tcp:127.0.0.1:" + rig.StartMeter("ascii", "17=200"));
                Rig.WaitFor(() => File.Exists("/dev/ttyUSB61") && File.Exists("/dev/ttyUSB62"), 10);
                rig.Sql("INSERT INTO CommPorts (Id, PortName, Description, Type, Baudrate, Bits) VALUES " +
                        "(1, '/dev/ttyUSB61', 'RTU', 1, 9600, '8;n;One'), (2, '/dev/ttyUSB62', 'ASCII', 2, 9600, '8;e;One')");
                rig.AddMeter(1, 1, DeviceType.triphasicAnret, "1");
                rig.AddMeter(2, 2, DeviceType.monophasicAnret, "7");

                rig.Start();
                Rig.WaitFor(() => rig.Query("SELECT * FROM Datalog").Count == 2, 20);

                // Each meter's one set register, read in tenths, gives 100 → 10.0 and 200 → 20.0
                // kWh.
                Assert.Contains("\"ActiveEnergy\":10.0", (string)rig.Query("SELECT Payload FROM Datalog WHERE DeviceId = 1")[0]["Payload"]);
                Assert.Contains("\"ActiveEnergy\":20.0", (string)rig.Query("SELECT Payload FROM Datalog WHERE DeviceId = 2")[0]["Payload"]);
            }
        }

        [Fact]
        public void ReadWithNoAnswer_GoesToTheRetryQueueAndWritesNothing()
        {
            // A listener that takes connections and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            using (var rig = new Rig())
            {
                rig.AddTcpPort(1, ((IPEndPoint)silent.LocalEndpoint).Port);
                rig.AddMeter(1, 1, DeviceType.triphasicAnret, "1");
                // Holds the first worker event that is not a ReadRequest. The handler runs on the
                // controller's threads, and the test polls the value.
                WorkerEventType? seen = null;
                rig.Start();
                // The handler is attached after Start, so it depends on the first read taking
                // longer than this line to reach a result.
                rig.Controller.OnWorkerDataEvent += (s, e) => { if (e.Type != WorkerEventType.ReadRequest) seen = e.Type; };

                Rig.WaitFor(() => seen.HasValue, 20);

                Assert.Equal(WorkerEventType.ReadRetry, seen);
                // A read that got no answer must go to the retry queue without raising the port's
                // error count.
                Assert.Equal(0u, rig.Controller.Statistics[1].ErrorCount);
                Assert.Empty(rig.Query("SELECT * FROM Datalog"));
            }
            silent.Stop();
        }
    }
}
