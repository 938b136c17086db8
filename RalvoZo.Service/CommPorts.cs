/*
 * Keeps an in-memory table of configured communication ports, both serial ports and TCP client
 * endpoints, keyed by id, and reports changes to it through events. Load fills that table from the
 * rows of the SQLite CommPorts table. ParsePortSettings builds the same settings from JSON. Both
 * fill in serial defaults and mark a serial port available when its name is among the system's
 * port names. After StartWatcher, a WMI watcher compares the current serial port names with a
 * saved snapshot to flag ports that arrived or were removed. Network availability changes and a
 * periodic timer probe each TCP port with an asynchronous connect, and every reported change goes
 * through HandleChanged while all table access locks the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.IO.Ports;
using System.Management;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

using LitJson;

using RalvoZo.Data;

namespace RalvoZo.Service
{
    internal class CommPorts
    {

        public delegate void PortsEventHandler(object sender, PortsEventArgs e);

        /// <summary>
        /// WMI reports EventType 2 for a device arrival and 3 for a removal, and
        /// _WatcherEventHandler switches on exactly these two values.
        /// </summary>
        private const string CHANGE_QUERY = "Select * From Win32_DeviceChangeEvent Where EventType = 2 or EventType = 3";
        /// <summary>
        /// The period is in milliseconds, so TCP ports are probed every 90 seconds while the
        /// watcher runs.
        /// </summary>
        private static int TIMER_CHECK_PERIOD = 90000;
        /// <summary>
        /// Both the id-keyed table of known ports and the lock object for every read or write of
        /// it, including the enumerations in the lookup helpers.
        /// </summary>
        private Dictionary<uint, PortSettings> _ports = new Dictionary<uint, PortSettings>();
        private Timer _ticker;
        private ManagementEventWatcher _watcher;
        public event PortsEventHandler OnInsert;
        public event PortsEventHandler OnUpdate;
        public event PortsEventHandler OnDelete;
        public event PortsEventHandler OnArrival;
        public event PortsEventHandler OnRemoval;
        public event PortsEventHandler OnNetworkChange;
        public event PortsEventHandler OnChange;
        /// <summary>
        /// The serial port names seen at the last check, compared with a fresh list on each device
        /// event. It is replaced only when the list changed.
        /// </summary>
        private string[] _sysPorts;
        private string _dbConnString;

        // Mono on Linux closes its netlink socket under a pending receive when the last
        // NetworkAvailabilityChanged handler goes, and its callback then ends the process or
        // reads another socket; a handler kept for the process's life keeps that socket open.
        static CommPorts()
        {
            NetworkChange.NetworkAvailabilityChanged += delegate { };
        }

        /// <summary>
        /// The serial name snapshot is taken here, so a port plugged in before StartWatcher is not
        /// reported as an arrival. The timer is created with an infinite due time, so it does not
        /// fire until StartWatcher arms it.
        /// </summary>
        public CommPorts(string database)
        {
            _sysPorts = GetAvailableSerialPorts();
            _dbConnString = string.Format(@"Data Source={0};Version=3;New=False", database);
            
            // create a watcher for device change events
            _watcher = new ManagementEventWatcher(new WqlEventQuery(CHANGE_QUERY));
            _watcher.EventArrived += new EventArrivedEventHandler(_WatcherEventHandler);

            // create a periodical ticker
            _ticker = new Timer(_TimerTick, null, Timeout.Infinite, TIMER_CHECK_PERIOD);
        }

        /// <summary>
        /// Returns false and the default value when the id is unknown.
        /// </summary>
        public bool TryGet(uint id, out PortSettings port)
        {
            lock (_ports)
            {
                return _ports.TryGetValue(id, out port);
            }
        }

        /// <summary>
        /// A duplicate id returns false and leaves the stored entry untouched. Subscribers to the
        /// Insert and Change events run while the table lock is held.
        /// </summary>
        public bool Insert(uint id, PortSettings port, bool supressEvent)
        {
            lock (_ports)
            {
                if (!_ports.ContainsKey(id))
                {
                    _ports.Add(id, port);
                    if (!supressEvent)
                        HandleChanged(new PortsEventArgs(PortsEventType.Insert, port));
                    return true;
                }
                return false;
            }
        }

        public bool Insert(uint id, PortSettings port)
        {
            return Insert(id, port, false);
        }

        /// <summary>
        /// Only replaces an existing entry. An unknown id is not inserted and returns false.
        /// </summary>
        public bool Update(uint id, PortSettings port, bool supressEvent)
        {
            lock (_ports)
            {
                if (_ports.ContainsKey(id))
                {
                    _ports[id] = port;

                    if (!supressEvent)
                        HandleChanged(new PortsEventArgs(PortsEventType.Update, port));
                    return true;
                }
                return false;
            }
        }

        public bool Update(uint id, PortSettings port)
        {
            return Update(id, port, false);
        }

        /// <summary>
        /// The removed settings are captured before Remove so the Delete event can carry them.
        /// </summary>
        public bool Delete(uint id, bool supressEvent)
        {
            PortSettings port;

            lock (_ports)
            {
                if (_ports.ContainsKey(id))
                {
                    port = _ports[id];
                    var retval = _ports.Remove(id);

                    if (retval && !supressEvent)
                        HandleChanged(new PortsEventArgs(PortsEventType.Delete, port));

                    return retval;
                }
                return false;
            }
        }

        public bool Delete(uint id)
        {
            return Delete(id, false);
        }

        /// <summary>
        /// Discards every entry and reloads from the database without raising any event, then
        /// returns the loaded entries.
        /// </summary>
        public PortSettings[] Load()
        {
            return _InitPorts();
        }

        /// <summary>
        /// The first timer tick comes 3 ms after starting, so TCP ports are probed right away and
        /// then every TIMER_CHECK_PERIOD.
        /// </summary>
        public void StartWatcher()
        {
            _watcher.Start();
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(_NetworkAvailabilityChanged);

            _ticker.Change(3, TIMER_CHECK_PERIOD);
        }

        public void StopWatcher()
        {
            _watcher.Stop();
            // Removing a new delegate instance works because delegate equality compares target and
            // method, so it matches the one added in StartWatcher.
            NetworkChange.NetworkAvailabilityChanged -= new NetworkAvailabilityChangedEventHandler(_NetworkAvailabilityChanged);
            _ticker.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public static string[] GetAvailableSerialPorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Combining the specific event with OnChange means an OnChange subscriber sees every kind
        /// of change. The specific handlers run first, and a handler subscribed to both events runs
        /// twice. When both events are empty, the combination is null and nothing is called.
        /// </summary>
        protected virtual void HandleChanged(PortsEventArgs e)
        {
            PortsEventHandler handler = null;
            switch (e.EventType)
            {
                case PortsEventType.Insert:
                    handler = OnInsert + OnChange;
                break;
                case PortsEventType.Update:
                    handler = OnUpdate + OnChange;
                break;
                case PortsEventType.Delete:
                    handler = OnDelete + OnChange;
                break;
                case PortsEventType.Arrival:
                    handler = OnArrival + OnChange;
                break;
                case PortsEventType.Removal:
                    handler = OnRemoval + OnChange;
                break;
                case PortsEventType.Network:
                    handler = OnNetworkChange + OnChange;
                break;
            }
            if (handler != null) handler(this, e);
        }

        // Event handlers

        private void _NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Each TCP port is probed in turn. A host name is resolved synchronously inside
            // _CheckNetwork, so this handler waits for each lookup before it moves on.
            var ports = _GetTcpCommPorts();
            for (int i = 0; i < ports.Length; i++)
            {
                _CheckNetwork(ports[i]);
            }
        }

        private void _WatcherEventHandler(object sender, EventArrivedEventArgs e)
        {
            // A null property leaves the snapshot unchanged.
            PropertyData propData = e.NewEvent.Properties["EventType"];
            if (propData != null)
            {
                var portNames = GetAvailableSerialPorts();

                // do nothing if no changes
                if (!_sysPorts.SequenceEqual(portNames))
                {
                    // Example: a snapshot of COM1 and COM3 with a current list of COM1 and COM4
                    // gives the intersection COM1. An insert event then reports COM4 as arriving,
                    // and a remove event reports COM3 as removed.
                    var intersect = _sysPorts.Intersect(portNames);
                    ushort eventTypeValue = (ushort)propData.Value;

                    switch (eventTypeValue)
                    {
                        case 2: // device insert
                            var arrivalPortNames = portNames.Except(intersect);
                            foreach (var arrival in arrivalPortNames)
                            {
                                PortSettings port = new PortSettings();
                                if (_LookupByName(arrival, ref port))
                                {
                                    port.Available = true;
                                    // The table is updated with its own event suppressed, so
                                    // subscribers get a single Arrival (plus Change) event, not an
                                    // Update as well. Names with no configured port are ignored.
                                    Update(port.Id, port, true);
                                    HandleChanged(new PortsEventArgs(PortsEventType.Arrival, port));
                                }   
                            }
                            break;
                        case 3: // device remove
                            var removalPortNames = _sysPorts.Except(intersect);
                            foreach (var removal in removalPortNames)
                            {
                                PortSettings port = new PortSettings();
                                if (_LookupByName(removal, ref port))
                                {
                                    port.Available = false;
                                    Update(port.Id, port, true);
                                    HandleChanged(new PortsEventArgs(PortsEventType.Removal, port));
                                }
                            }
                            break;
                    }

                    // The snapshot is refreshed for either event type, so the next comparison
                    // starts from the current list.
                    _sysPorts = portNames;
                }
            }

            return;
        }

        // Utilities

        private bool _LookupByName(string name, ref PortSettings port)
        {
            lock (_ports)
            {
                foreach (var pair in _ports)
                {
                    if (name.Equals(pair.Value.PortName))
                    {
                        port = pair.Value;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the TCP entries under the lock, so callers can probe them without holding it.
        /// </summary>
        private PortSettings[] _GetTcpCommPorts()
        {
            List<PortSettings> ports = new List<PortSettings>();
            lock (_ports)
            {
                foreach (var pair in _ports)
                {
                    if (pair.Value.Type == PortType.TcpClient)
                    {
                        ports.Add(pair.Value);
                    }
                }
            }
            return ports.ToArray();
        }

        /// <summary>
        /// For TCP client ports, PortName holds the remote port number as text and Host holds an
        /// address or a name. The connect result arrives in _CheckNetworkCallback, which gets the
        /// port id and the client through CommNetworkState.
        /// </summary>
        private void _CheckNetwork(PortSettings port)
        {
            IPAddress ip = null;
            // try connect
            var client = new TcpClient();
            var ns = new CommNetworkState();
            ns.PortId = port.Id;
            ns.Client = client;

            try
            {
                if (!IPAddress.TryParse(port.Host, out ip))
                {
                    // When the host is not a literal address it is resolved by DNS and the first
                    // address is used.
                    var iplist = Dns.GetHostEntry(port.Host).AddressList;
                    if (iplist.Length > 0) ip = iplist[0];
                }

                client.BeginConnect(ip, Convert.ToInt32(port.PortName), new AsyncCallback(_CheckNetworkCallback), ns);
            }
            catch (Exception)
            {
                // A host that does not resolve, a port text that is not a number or no address at
                // all leaves the port as it was; the caller, which can be the timer callback, goes
                // on with the next port.
                client.Close();
            }
        }

        /// <summary>
        /// The port is looked up again by id rather than taken from the probe. An entry deleted
        /// while the connect was pending is therefore ignored, and the current stored settings are
        /// the ones updated.
        /// </summary>
        private void _CheckNetworkCallback(IAsyncResult ar)
        {
            var online = false;
            var ns = ar.AsyncState as CommNetworkState;
            var client = ns.Client;

            try
            {
                // A successful EndConnect is the only path that marks the port online. A connect
                // error is thrown from EndConnect and lands in the catch.
                if (client.Client != null)
                {
                    client.EndConnect(ar);
                    online = true;
                }
            }
            catch (Exception)
            {
                // reset to online = false
                online = false;
            }
            // The probe's socket is released whatever the result.
            client.Close();

            lock (_ports)
            {
                if (_ports.ContainsKey(ns.PortId))
                {
                    var port = _ports[ns.PortId];
                    // An event is raised only when availability flips. A port that stays online or
                    // offline across probes produces no event. The nested Update takes the same
                    // lock again, which Monitor allows on the same thread.
                    if (online != port.Available)
                    {
                        port.Available = online;
                        Update(port.Id, port, true);
                        HandleChanged(new PortsEventArgs(PortsEventType.Network, port));
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread once per period. A probe that has not finished can overlap
        /// the next tick's probe of the same port.
        /// </summary>
        private void _TimerTick(object state)
        {
            var ports = _GetTcpCommPorts();
            for (int i = 0; i < ports.Length; i++)
            {
                _CheckNetwork(ports[i]);
            }
        }

        // dirty init
        private PortSettings[] _InitPorts()
        {
            lock (_ports)
            {
                _ports.Clear();

                var db = new Data.Database(Data.Database.Type.SQLITE, _dbConnString);
                using (DataSet ds = new DataSet("CommPorts"))
                {
                    db.Open();
                    try
                    {
                        ds.Reset();
                        var ad = db.getAdapter("SELECT * FROM CommPorts");
                        ad.Fill(ds);
                    }
                    finally
                    {
                        db.Close();
                    }

                    var dt = ds.Tables[0];
                    // Renaming the first result table has no effect on the parsing below.
                    dt.TableName = "Port";

                    // get available ports
                    var portNames = GetAvailableSerialPorts();

                    foreach (System.Data.DataRow dr in dt.Rows)
                    {
                        PortSettings port = new PortSettings();
                        port.Id = uint.Parse(dr["Id"].ToString());
                        port.PortName = (string)dr["PortName"];
                        port.Description = (string)dr["Description"];
                        port.Available = false;

                        try
                        {
                            port.Type = (PortType)Enum.Parse(typeof(PortType), dr["Type"].ToString());

                            if (port.Type != PortType.TcpClient)
                            {
                                try
                                {
                                    // A DBNull Baudrate becomes an empty string here, which fails
                                    // to parse and so takes the 115200 default.
                                    port.Baudrate = int.Parse(dr["Baudrate"].ToString());
                                }
                                catch (FormatException)
                                {
                                    // default baudrate
                                    port.Baudrate = 115200;
                                }

                                // Bits is a semicolon-separated data bits, parity and stop bits
                                // triple. For example, "8;e;1" gives 8 data bits, even parity and
                                // one stop bit. Any parity letter other than "e" gives no parity.
                                // With fewer than three fields, Bits is ignored and the defaults
                                // below apply.
                                string bits = (string)dr["Bits"];

                                if (bits.Length > 0)
                                {
                                    var values = bits.Split(';');
                                    if (values.Length >= 3)
                                    {
                                        port.DataBits = int.Parse(values[0]);

                                        try
                                        {
                                            port.Parity = (values[1].Equals("e")) ? Parity.Even : Parity.None;
                                        }
                                        catch
                                        {
                                            port.Parity = Parity.None;
                                        }

                                        try
                                        {
                                            // Enum.Parse also accepts numeric text, so "1" parses
                                            // to One; an unknown name throws ArgumentException.
                                            port.StopBits = (StopBits)Enum.Parse(typeof(StopBits), values[2]);
                                        }
                                        catch (ArgumentException)
                                        {
                                            port.StopBits = StopBits.One;
                                        }
                                    }
                                }

                                // These defaults cover a short or empty Bits value and a zero baud
                                // rate. With an unset stop bits value of None, the port gets One.
                                // A numeric text such as "5" parses but is not a defined StopBits
                                // value, so it also becomes One.
                                if (port.Baudrate == 0)
                                    port.Baudrate = 115200;

                                if (port.DataBits == 0)
                                    port.DataBits = 8;

                                if (!Enum.IsDefined(typeof(StopBits), port.StopBits) || port.StopBits == StopBits.None)
                                    port.StopBits = StopBits.One;

                                if (!Enum.IsDefined(typeof(Parity), port.Parity))
                                    port.Parity = Parity.None;

                                // check if port exist
                                port.Available = Array.Exists(portNames, s => s == port.PortName);

                                _ports.Add(port.Id, port);
                            }
                            else
                            {
                                // TcpClient
                                port.Host = (string)dr["Host"];

                                // A TCP client row without a host is skipped, since there would be
                                // nothing to probe.
                                if (!string.IsNullOrEmpty(port.Host))
                                {
                                    _ports.Add(port.Id, port);
                                }
                            }
                        }
                        catch (Exception e) when (e is FormatException || e is ArgumentException)
                        {
                            // A row with an unknown Type or an unparsable numeric field is dropped
                            // from the table; the assignment only affects the discarded local.
                            port.Type = PortType.ComPort;
                        }
                    }
                }

                // The returned array is a snapshot of the entries. Later changes to the table do
                // not change it.
                return _ports.Values.ToArray();
            }
        }

        /// <summary>
        /// Builds settings from a JSON object with the same fields and defaults as a database row,
        /// but does not add them to the table. Callers pass the result to Insert or Update
        /// themselves. Any failure in the outer try returns a port with Type set to ComPort and
        /// whatever fields were set before the failure.
        /// </summary>
        public static PortSettings ParsePortSettings(JsonData data)
        {
            PortSettings port = new PortSettings();
            try
            {
                // The double cast converts the JSON integer to a long, then narrows it to the uint
                // id.
                port.Id = (uint)(long)data["Id"];
                port.PortName = (string)data["PortName"];
                port.Description = (string)data["Description"];
                port.Type = (PortType)Enum.Parse(typeof(PortType), data["Type"].ToString());
                port.Available = false;

                if (port.Type != PortType.TcpClient)
                {
                    try
                    {
                        port.Baudrate = (int)data["Baudrate"];
                    }
                    catch (FormatException)
                    {
                        // default baudrate
                        port.Baudrate = 115200;
                    }

                    string bits = (string)data["Bits"];

                    if (bits.Length > 0)
                    {
                        var values = bits.Split(';');
                        if (values.Length >= 3)
                        {
                            port.DataBits = int.Parse(values[0]);

                            try
                            {
                                port.Parity = (values[1].Equals("e")) ? Parity.Even : Parity.None;
                            }
                            catch
                            {
                                port.Parity = Parity.None;
                            }

                            try
                            {
                                port.StopBits = (StopBits)Enum.Parse(typeof(StopBits), values[2]);
                            }
                            catch (ArgumentException)
                            {
                                port.StopBits = StopBits.One;
                            }
                        }
                    }

                    if (port.Baudrate == 0)
                        port.Baudrate = 115200;

                    if (port.DataBits == 0)
                        port.DataBits = 8;

                    if (!Enum.IsDefined(typeof(StopBits), port.StopBits) || port.StopBits == StopBits.None)
                        port.StopBits = StopBits.One;

                    if (!Enum.IsDefined(typeof(Parity), port.Parity))
                        port.Parity = Parity.None;

                    // check if port exist
                    var portNames = GetAvailableSerialPorts();
                    port.Available = Array.Exists(portNames, s => s == port.PortName);
                }
                else
                {
                    port.Host = (string)data["Host"];
                    // A TCP client entry without a host comes back typed as ComPort, the same
                    // marking the outer catch uses, with its serial fields unset.
                    if (string.IsNullOrEmpty(port.Host))
                        port.Type = PortType.ComPort;
                }
            }
            catch (Exception)
            {
                port.Type = PortType.ComPort;
            }
            return port;
        }
    }
}
