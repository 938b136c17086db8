using System;
using System.Threading;

namespace RalvoZo.Data {
    /// <summary>
    /// Periodic timer with one tick event for many listeners. Start sets the delay of the first
    /// tick; the later ticks follow every period.
    /// </summary>
    public class TickTimer {
        public delegate void TickEventHandler(object sender, TickEventArgs e);

        public event TickEventHandler OnTick;

        private readonly long _period;
        private readonly Timer _timer;

        public TickTimer(long period, bool start){
            _period = period;
            _timer = new Timer(_Tick, null, Timeout.Infinite, Timeout.Infinite);
            if (start) Start(period);
        }

        public void Start(long firstTick){
            _timer.Change(firstTick, _period);
        }

        public void Stop(){
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void _Tick(object state){
            TickEventHandler handler = OnTick;
            if (handler != null) handler(this, new TickEventArgs(DateTime.Now));
        }
    }
}
