/*
 * Checks that a device read posted to the control API comes out as a command line on a serial port
 * whose far end the test can read. socat links a pseudo-terminal to a loopback TCP listener, so
 * whatever the service writes to the port arrives on that TCP connection. A second test starts and
 * stops a bare ControlListener ten times to check that Stop leaves nothing answering.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using RalvoZo.Data;
using RalvoZo.Service;
using Xunit;

namespace RalvoZo.Tests
{
    public class GatewayTests
    {
        [Fact]
        public void GatewayPort_SendsTheReadCommandOnItsSerialLine()
        {
            // A socat pseudo-terminal at /dev/ttyUSB58, joined to a listener that stands for the
            // radio gateway.
            var gateway = new TcpListener(IPAddress.Loopback, 0);
            gateway.Start();
            using (var rig = new Rig())
            {
                rig.Spawn("socat", string.Format("pty,raw,echo=0,link=/dev/ttyUSB58 tcp:127.0.0.1:{0}", ((IPEndPoint)gateway.LocalEndpoint).Port));
                // The port row must not be added, and the controller must not start, before socat
                // has created the link, because the port is opened by name.
                Rig.WaitFor(() => File.Exists("/dev/ttyUSB58"), 10);
                rig.Sql("INSERT INTO CommPorts (Id, PortName, Description, Type, Baudrate, Bits) VALUES (1, '/dev/ttyUSB58', 'Gateway', ?, 9600, '8;n;One')", (int)PortType.serialAmrnet);
                rig.Start();
                // AcceptTcpClient blocks until socat has connected, so the reader sees exactly the
                // bytes the service wrote to the pseudo-terminal.
                var line = new StreamReader(gateway.AcceptTcpClient().GetStream());

                var answer = Rig.Post("device/device_read", "{\"port\":1,\"id\":5,\"address\":\"00:11:22:33\",\"type\":10}");

                Assert.Contains("Read request sent.", answer.Item2);
                Assert.Equal("CMD<00:11:22:33>CONTAX:3;", line.ReadLine());
            }
            // Runs after the rig is disposed, once socat has been ended.
            gateway.Stop();
        }

        [Fact]
        public void ListenerStop_ReturnsWithTheLoopEnded()
        {
            // Stop races the loop thread's end, so it is tried a few times.
            for (int i = 0; i < 10; i++)
            {
                // No controller is attached, so the listener only has to answer with a 401 for
                // WaitForListener to see it running.
                var listener = new ControlListener(Rig.Key);
                listener.Start(false);
                Rig.WaitForListener();

                listener.Stop();
                // With nothing listening there is no HTTP response, and Post rethrows any
                // WebException that carries no response.
                Assert.Throws<WebException>(() => Rig.Post("service/service_status"));
            }
        }
    }
}
