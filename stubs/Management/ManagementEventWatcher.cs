// Stand-in for Windows' device-change events (System.Management), which Mono does not implement:
// only what CommPorts calls. While started it compares the serial port names every few seconds and
// raises EventType 2 when a name appears and 3 when one goes, as Win32_DeviceChangeEvent does.
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace System.Management
{
    /// <summary>The query is not read: the watcher raises device arrivals and removals only.</summary>
    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString) { }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private const int POLL_PERIOD = 2000;
        private readonly Timer _timer;
        private string[] _names = new string[0];

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            _timer = new Timer(_Poll, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            _names = SerialPort.GetPortNames();
            _timer.Change(POLL_PERIOD, POLL_PERIOD);
        }

        public void Stop()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void _Poll(object state)
        {
            string[] names = SerialPort.GetPortNames();
            bool arrived = names.Except(_names).Any();
            bool removed = _names.Except(names).Any();
            _names = names;
            if (arrived) _Raise(2);
            if (removed) _Raise(3);
        }

        private void _Raise(ushort eventType)
        {
            EventArrivedEventHandler handler = EventArrived;
            if (handler != null)
                handler(this, new EventArrivedEventArgs(new ManagementBaseObject(new PropertyData("EventType", eventType))));
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; private set; }

        public EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
    }

    public class ManagementBaseObject
    {
        public PropertyDataCollection Properties { get; private set; }

        public ManagementBaseObject(params PropertyData[] properties)
        {
            Properties = new PropertyDataCollection(properties);
        }
    }

    public class PropertyDataCollection
    {
        private readonly PropertyData[] _properties;

        public PropertyDataCollection(PropertyData[] properties) { _properties = properties; }

        public PropertyData this[string propertyName]
        {
            // A name with no property gives null in this stub, whereas System.Management throws a
            // ManagementException.
            get { return _properties.FirstOrDefault(p => p.Name == propertyName); }
        }
    }

    public class PropertyData
    {
        public string Name { get; private set; }
        public object Value { get; private set; }

        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }
}
