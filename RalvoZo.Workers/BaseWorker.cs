/*
 * Defines the shared lifecycle of a worker: a state kept in Stats, a set of lifecycle events and a
 * set of data events, and the locks that pause and error handling coordinate on. Subclasses supply
 * Type and doWork. Pause, Resume and the HasError setter change Stats.State and then raise an
 * event through OnProcEvent. OnProcEvent always also calls OnStateChange subscribers, so one
 * handler can follow every lifecycle change. Resume and clearing an error each call Monitor.Pulse
 * on their own lock object, which wakes one thread blocked in Monitor.Wait on that object.
 */
using System;
using System.Threading;

using RalvoZo.Data;

namespace RalvoZo.Workers  {
    public abstract class BaseWorker  {
        #region Delegates
        public delegate void WorkerEventHandler(object sender, WorkerEventArgs e);
        public delegate void WorkerDataEventHandler(object sender, WorkerDataEventArgs e);
        #endregion

        #region Events
        /// <summary>
        /// Raised only through OnProcEvent, and each of these is delivered together with
        /// OnStateChange.
        /// </summary>
        public event WorkerEventHandler OnStart;
        public event WorkerEventHandler OnStop;
        public event WorkerEventHandler OnPause;
        public event WorkerEventHandler OnResume;
        public event WorkerEventHandler OnError;
        public event WorkerEventHandler OnStateChange;

        /// <summary>
        /// Raised only through OnDataEvent, which picks one of these by the event's Type.
        /// </summary>
        public event WorkerDataEventHandler OnReadRequest;
        public event WorkerDataEventHandler OnReadResponse;
        public event WorkerDataEventHandler OnReadError;
        public event WorkerDataEventHandler OnReadRetry;
        public event WorkerDataEventHandler OnSaveRequest;
        public event WorkerDataEventHandler OnSaveSuccess;
        public event WorkerDataEventHandler OnSaveError;
        #endregion

        #region Members
        // Sync objects (Locks)
        protected readonly Object _resumeLock = new Object();
        /// <summary>
        /// Guards _hasError changes and is the object pulsed when an error is cleared.
        /// </summary>
        protected readonly Object _errorLock = new Object();
        
        // General Info
        public WorkerStats Stats;
        /// <summary>
        /// Holds the thread that runs doWork; the subclass creates it and its owner starts it.
        /// </summary>
        public Thread WorkThread;

        // Boolean bits
        protected Boolean _stopWork;
        /// <summary>
        /// Read without the lock in the HasError getter; only the setter changes it under
        /// _errorLock.
        /// </summary>
        protected Boolean _hasError;
        #endregion

        #region Properties
        public abstract WorkerType Type { get; }

        public UInt32 Id      { get; set; }
        public String Description { get; set; }
        #endregion

        #region Class constructor
        protected BaseWorker()
        {
        }
        #endregion

        #region Event dispatchers
        /// <summary>
        /// A Type with no matching case leaves hlp null, so the event is silently dropped.
        /// </summary>
        protected virtual void OnDataEvent(WorkerDataEventArgs e)
        {
            // Copying the event into a local first means a handler that unsubscribes between the
            // null check and the call cannot cause a null call.
            WorkerDataEventHandler hlp = null;

            switch (e.Type) {
                case WorkerEventType.ReadRequest:
                    hlp = OnReadRequest;
                    break;
                case WorkerEventType.ReadResponse:
                    hlp = OnReadResponse;
                    break;
                case WorkerEventType.ReadError:
                    hlp = OnReadError;
                    break;
                case WorkerEventType.ReadRetry:
                    hlp = OnReadRetry;
                    break;
                case WorkerEventType.SaveRequest:
                    hlp = OnSaveRequest;
                    break;
                case WorkerEventType.SaveSuccess:
                    hlp = OnSaveSuccess;
                    break;
                case WorkerEventType.SaveError:
                    hlp = OnSaveError;
                    break;
            }

            if (hlp != null)
                hlp(this, e);
        }

        protected virtual void OnProcEvent(WorkerEventArgs e)
        {
            WorkerEventHandler hlp = null;

            switch (e.Type) {
                case WorkerEventType.Init:
                    // Delegate + builds one invocation list; for example one OnStart and two
                    // OnStateChange handlers give three calls, OnStart first. If both sides are
                    // null the sum is null and nothing is raised.
                    hlp = OnStart + OnStateChange;
                    break;
                case WorkerEventType.Stop:
                    hlp = OnStop + OnStateChange;
                    break;
                case WorkerEventType.Pause:
                    hlp = OnPause + OnStateChange;
                    break;
                case WorkerEventType.Resume:
                    hlp = OnResume + OnStateChange;
                    break;
                case WorkerEventType.Error:
                    hlp = OnError + OnStateChange;
                    break;
                case WorkerEventType.StateChange:
                    hlp = OnStateChange;
                    break;
            }

            if (hlp != null)
                hlp(this, e);
        }
        #endregion

        #region Work control methods
        /// <summary>
        /// Only sets the flag; doWork has to poll _stopWork and exit on its own.
        /// </summary>
        public virtual void stopWork()
        {
            _stopWork = true;
        }

        public abstract void doWork();

        /// <summary>
        /// Allowed only from Running or Standby; in any other state nothing changes and no event is
        /// raised.
        /// </summary>
        public virtual void Pause()
        {
            if ((Stats.State == WorkerState.Running) || (Stats.State == WorkerState.Standby)) {
                Stats.State = WorkerState.Paused;
                OnProcEvent(new WorkerEventArgs(WorkerEventType.Pause, Id, DateTime.Now));
            }
        }

        public virtual void Resume()
        {
            // Monitor.Pulse must be called while holding the lock, so the state check, the change
            // and the pulse all happen inside it.
            lock (_resumeLock) {
                if (Stats.State == WorkerState.Paused) {
                    Stats.State = WorkerState.Running;
                    // Wakes one thread waiting on _resumeLock; if no thread is waiting, the pulse
                    // is lost.
                    Monitor.Pulse(_resumeLock);
                    OnProcEvent(new WorkerEventArgs(WorkerEventType.Resume, Id, DateTime.Now));
                }
            }
        }

        public Boolean HasError
        {
            get {
                return _hasError;
            }
            set {
                // Setting the current value again returns early, so no duplicate Error or
                // StateChange event is raised.
                lock (_errorLock) {
                    // No action if same state
                    if (value == _hasError)
                        return;

                    _hasError = value;

                    if (_hasError) {
                        // Setting true always moves the worker to Error, whatever state it was in
                        // before.
                        Stats.State = WorkerState.Error;
                        OnProcEvent(new WorkerEventArgs(WorkerEventType.Error, Id, DateTime.Now));
                    } else {
                        // Clearing an error always sets Running, even if the worker was Paused or
                        // Standby before it failed.
                        Stats.State = WorkerState.Running;
                        Monitor.Pulse(_errorLock);
                        OnProcEvent(new WorkerEventArgs(WorkerEventType.StateChange, Id, DateTime.Now));
                    }
                }
            }
        }
        #endregion

    }
}
