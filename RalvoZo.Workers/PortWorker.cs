/*
 * Builds a port worker that turns device rows and direct requests into ReadPortTask items on a
 * file-backed queue. The constructor sets up the SQLite connection, the device table, the queue
 * file name and the thread for doWork. _InitWork must run before the tickers are used: it creates
 * the queues and hooks both timers. On each read tick the port's devices are queued on a pool
 * thread, and on each retry tick due tasks move from the retry list to the main queue. _EndWork
 * unhooks the timers, closes the connection, drops pending retries and writes the main queue to
 * its file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Linq;

using RalvoZo.Data;
using RalvoZo.Data.Tables;

namespace RalvoZo.Workers {
    public abstract class PortWorker : BaseWorker {
        #region Members
        protected Storage _storage;
        protected Database _conn;
        protected String _dbConnString;
        protected HardDevices _hdevTable;

        protected String _queueFilePath;
        /// <summary>
        /// Main task queue, created in _InitWork from _queueFilePath and written back to that path
        /// in _EndWork.
        /// </summary>
        protected SyncQueue<ReadPortTask> _queue;
        
        protected PortSettings _portSettings;
        
        protected TickTimer _ticker;
        /// <summary>
        /// Kept as fields so _EndWork removes the same handler instances that _InitWork added.
        /// </summary>
        protected TickTimer.TickEventHandler _tickHandler;

        protected TickTimer _retryTicker;
        protected TickTimer.TickEventHandler _retryTickHandler;
        /// <summary>
        /// Tasks that wait here until their Date. The list is also used as its own lock object.
        /// </summary>
        protected List<ReadPortTask> _retryQueue;

        protected UInt32 _portId;
        protected PortType _portType;
        #endregion

        public abstract Boolean SendCommand(String payload);
        public abstract Boolean ResetDevice(String address, DeviceType type);

        #region Properties
        public override WorkerType Type
        {
            get {
                return WorkerType.PortWorker;
            }
        }

        public virtual UInt32 WorkerPortId
        {
            get {
                return _portId;
            }
        }

        public virtual PortType WorkerPortType
        {
            get {
                return _portType;
            }
        }
        #endregion

        #region Class constructor
        protected PortWorker(
            PortSettings p,
            Storage storage,
            String database,
            TickTimer ticker,
            TickTimer retryTicker
            ) : base()
        {
            Id = p.Id;

            _stopWork        = false;
            _portSettings    = p;
            // A port that is not available starts in the error state. _InitWork then reports
            // Error instead of Init.
            _hasError        = !p.Available;

            // Unavailable ports start in Error, which the tick handlers and RequestData treat as
            // not accepting work.
            Stats = new WorkerStats
            {
                Id          = this.Id,
                Description = this.Description,
                ErrorCount  = 0,
                DataCount   = 0,
                State       = (p.Available ? WorkerState.Started : WorkerState.Error)
            };

            _portType        = p.Type;
            _portId          = p.Id;

            _storage         = storage;
            _ticker          = ticker;
            _retryTicker     = retryTicker;

            // Id is padded to five digits, so worker 42 uses "wkcp-00042.dat".
            _queueFilePath   = _storage.TasksFilePath(String.Format("wkcp-{0}.dat", this.Id.ToString("00000")));
            _dbConnString    = String.Format("Data Source={0};Version=3;New=False", _storage.FilePath(database));

            _conn            = new Database(Database.Type.SQLITE, _dbConnString);
            _hdevTable       = new HardDevices(_conn);

            // Created but not started; the thread runs the subclass's doWork.
            WorkThread       = new Thread(doWork);

            _tickHandler     = new TickTimer.TickEventHandler(_ReadTickEventHandler);
            _retryTickHandler= new TickTimer.TickEventHandler(_RetryTickEventHandler);
        }
        #endregion

        #region Reader control methods
        /// <summary>
        /// Queues are recreated on each call, so calling this again replaces the current queue and
        /// retry list with new ones.
        /// </summary>
        protected virtual void _InitWork()
        {
            _stopWork = false;
            _queue    = new SyncQueue<ReadPortTask>(_queueFilePath);
            _retryQueue = new List<ReadPortTask>();

            _ticker.OnTick      += _tickHandler;
            _retryTicker.OnTick += _retryTickHandler;

            // A worker built for an unavailable port stays in Error and reports Error here instead
            // of Init.
            if (Stats.State != WorkerState.Error) {
                Stats.State = WorkerState.Running;
                OnProcEvent(new WorkerEventArgs(WorkerEventType.Init, Id, DateTime.UtcNow));
            } else {
                OnProcEvent(new WorkerEventArgs(WorkerEventType.Error, Id, DateTime.UtcNow));
            }
        }

        /// <summary>
        /// _InitWork must have run first, because this uses _queue and _retryQueue, which are
        /// created there.
        /// </summary>
        protected virtual void _EndWork()
        {
            // Unhooking the timers first stops new tick work from being scheduled while the queues
            // are shut down.
            _retryTicker.OnTick -= _retryTickHandler;
            _ticker.OnTick      -= _tickHandler;

            _conn.Close();

            // Pending retries are dropped. Only the main queue is written to disk and survives a
            // restart.
            // Under the list's lock, as a retry scan on a pool thread may still be running.
            lock (_retryQueue) { _retryQueue.Clear(); }
            _queue.Serialize(_queueFilePath);

            Stats.State = WorkerState.Stopped;
            OnProcEvent(new WorkerEventArgs(WorkerEventType.Stop, Id, DateTime.UtcNow));
        }

        //
        // Timer callback for readting/sending address queue
        protected class QueueWorkTask
        {
            /// <summary>
            /// The device rows for this port, read on the timer thread before the work is queued.
            /// </summary>
            public DataRowCollection                 Devices;
            public SyncQueue<ReadPortTask>           Queue;
        }

        /// <summary>
        /// Runs on a pool thread and sends one task per device row, each starting with four retries
        /// and LoggerId 0.
        /// </summary>
        protected virtual void _ThreadQueueWork(Object stateInfo)
        {
            var state = (QueueWorkTask)stateInfo;

            for (int i = 0; i < state.Devices.Count; i++) {
                var dev = state.Devices[i];
                var task = new ReadPortTask();

                task.Date          = DateTime.Now;
                // Id and Type are parsed from their text form, so a value that is not a
                // non-negative integer throws on the pool thread.
                task.DeviceId      = UInt32.Parse(dev["Id"].ToString());
                task.DeviceType    = (DeviceType)UInt32.Parse(dev["Type"].ToString());
                task.DeviceAddress = dev["Address"].ToString();
                task.LoggerId      = 0;
                task.RetryCount    = 4;

                if (state.Queue != null)
                    state.Queue.Send(task);
            }
        }

        /// <summary>
        /// Only Running or Standby workers schedule reads; a Paused, Error or Stopped worker skips
        /// the tick.
        /// </summary>
        protected virtual void _ReadTickEventHandler(Object sender, TickEventArgs e)
        {
            if ((Stats.State == WorkerState.Running) || (Stats.State == WorkerState.Standby)) {
                var state = new QueueWorkTask();

                state.Queue   = _queue;
                // The database query runs on the timer's thread; only queueing the tasks is moved
                // to the pool.
                state.Devices = _hdevTable.SelectByPortId(_portId);

                // An empty or null result queues no pool work.
                if (!Object.Equals(state.Devices, null) && (state.Devices.Count > 0))
                    ThreadPool.QueueUserWorkItem(_ThreadQueueWork, state);
            }
        }

        //
        // Timer callback for retry queue
        protected class RetryWorkTask
        {
            public SyncQueue<ReadPortTask> Queue;
            public List<ReadPortTask>      RetryQueue;
        }

        /// <summary>
        /// Moves every retry whose Date has passed to the main queue. For example, at 10:00:10 a
        /// task dated 10:00:00 is sent and removed, while one dated 10:00:30 stays for a later
        /// tick.
        /// </summary>
        protected virtual void _ThreadRetryWork(Object stateInfo)
        {
            var state = (RetryWorkTask)stateInfo;

            if ((state.Queue != null) && (state.RetryQueue != null)) {
                List<ReadPortTask> sendTasks;

                // Holding the list's lock keeps this scan from running at the same time as another
                // retry tick or as the clear in _EndWork.
                lock (state.RetryQueue) {
                    if (state.RetryQueue.Count > 0) {
                        DateTime dateNow = DateTime.Now;

                        // ToList takes a snapshot, so removing items inside the loop does not
                        // change the sequence being enumerated.
                        sendTasks = state.RetryQueue.Where(t => t.Date <= dateNow).ToList();
                        if (sendTasks.Count > 0) {
                            foreach (var task in sendTasks) {
                                state.Queue.Send(task);
                                state.RetryQueue.Remove(task);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gated on the same states as the read tick; each tick queues one scan on a pool thread.
        /// </summary>
        protected virtual void _RetryTickEventHandler(Object sender, TickEventArgs e)
        {
            if ((Stats.State == WorkerState.Running) || (Stats.State == WorkerState.Standby)) {
                var state = new RetryWorkTask();

                state.Queue = _queue;
                state.RetryQueue = _retryQueue;

                ThreadPool.QueueUserWorkItem(_ThreadRetryWork, state);
            }
        }
        #endregion

        #region Reader public methods
        /// <summary>
        /// Returns true when the task was queued, not when it was read. In any state other than
        /// Running or Standby, nothing is queued and it returns false.
        /// </summary>
        public virtual Boolean RequestData(UInt32 id, String address, DeviceType type)
        {
            if ((Stats.State == WorkerState.Running) || (Stats.State == WorkerState.Standby)) {
                var task = new ReadPortTask();

                task.Date          = DateTime.Now;
                task.DeviceId      = id;
                task.DeviceType    = type;
                task.DeviceAddress = address;
                task.LoggerId      = 0;
                task.RetryCount    = 4;

                _queue.Send(task);

                return true;
            }

            return false;
        }

        

        #endregion
    }
}
