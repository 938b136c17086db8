/*
 * Runs a port worker that takes read tasks from a queue and sends each one to a meter through
 * AmrnetReader. Replies come back asynchronously and are matched to tasks by address. Before each
 * send, the task is put on _retryQueue with its retry count decremented and its date pushed 45
 * seconds later. When the reader's event, raised on the serial thread, brings a reply,
 * _AmrnetReader_DataReceivedHandler removes the matching task and raises ReadResponse. _retryQueue
 * is shared by the worker loop and the serial thread, which is why every access locks it.
 * Stats.State drives the pause and error waits and also gates reply handling.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

using RalvoZo.Data;
using RalvoZo.Data.Payload;

namespace RalvoZo.Workers
{
    public class AmrnetWorker : PortWorker
    {
        // Private Variables
        static Regex rx = new Regex(
            @"^([0-9A-F]{2}[:-]){3,8}([0-9A-F]{2})$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// One reader is kept for the worker's lifetime, and doWork connects it again after an
        /// error.
        /// </summary>
        private AmrnetReader _reader = null;
        /// <summary>
        /// Kept in a field so that doWork can remove the same delegate instance it added.
        /// </summary>
        private AmrnetReader.AmrnetDataEventHandler _readerDataHandler = null;

        // Constructors
        public AmrnetWorker(PortSettings p, Storage storage, string database, TickTimer ticker, TickTimer retryTicker)
            : base(p, storage, database, ticker, retryTicker)
        {
            _reader = new AmrnetReader();
            _readerDataHandler = new AmrnetReader.AmrnetDataEventHandler(_AmrnetReader_DataReceivedHandler);
        }

        // Functions/Methods
        public override void doWork()
        {
            ReadPortTask task;          // contains the task info

            // Setup reader
            _InitWork();
            // Connect runs only when _InitWork did not leave the worker in Error. Its result is
            // ignored.
            if (Stats.State != WorkerState.Error)
            {
                _reader.Connect(_portSettings);
            }
            // The reply handler is subscribed even when Connect was skipped.
            _reader.OnDataReceived += _readerDataHandler;

            // Each pass handles at most one task. The loop ends once _stopWork is true at the top
            // of a pass.
            while (!_stopWork)
            {
                task = new ReadPortTask();
                try
                {
                    // wait for the items in the queue
                    if (_queue.Receive(ref task))
                    {
                        byte[] bytes = null;
                        WorkerEventType evtType = WorkerEventType.None;

                        // Wait on resume
                        if (Stats.State == WorkerState.Paused)
                        {
                            lock (_resumeLock)
                            {
                                // Blocks until something pulses the resume lock. The state is read
                                // again under the lock that Resume holds, so a Resume that came
                                // before this wait is not missed.
                                if (Stats.State == WorkerState.Paused) Monitor.Wait(_resumeLock);
                            }
                        }
                        // Wait on reconnect, then reconnect
                        if (Stats.State == WorkerState.Error)
                        {
                            lock (_errorLock)
                            {
                                // After the error lock is pulsed, a stop may have been requested
                                // in the meantime, so the flag is checked again before
                                // reconnecting. An error cleared before this wait is not waited for.
                                if (Stats.State == WorkerState.Error) Monitor.Wait(_errorLock);
                                if (!_stopWork)
                                {
                                    // Connect closes the old port and opens a new one with the
                                    // same stored settings.
                                    _reader.Connect(_portSettings);
                                }
                            }
                        }
                        if (!_stopWork)
                        {
                            bytes = null;
                            evtType = WorkerEventType.None;

                            // Running marks the send in progress. Only Running is reverted to
                            // Standby afterwards, so a Paused or Error state set during the send
                            // stays.
                            Stats.State = WorkerState.Running;

                            // The local start time is set here, and the 45-second shift below is
                            // added on top of it.
                            task.Date = DateTime.Now;
                            // Notify about started task timestamp
                            OnDataEvent(new WorkerDataEventArgs(
                                WorkerEventType.ReadRequest,
                                DateTime.UtcNow,
                                _portId,
                                task.DeviceId,
                                task.Date,
                                task.DeviceType,
                                task.DeviceAddress,
                                task.LoggerId != 0,
                                bytes));

                            try
                            {
                                #region Read Device
                                #region By Retry Count
                                // For example, a task with RetryCount 3 is queued with RetryCount
                                // 2 and Date plus 45 s, then read, and reported as ReadRetry. A
                                // task that arrives with RetryCount 0 is not read at all and
                                // counts as an error.
                                if (task.RetryCount > 0)
                                {
                                    // Read again until retry count is zero
                                    lock (_retryQueue)
                                    {
                                        task.RetryCount--;

                                        // WARNING: this add 45 seconds to date
                                        // so that this task is managed last on list
                                        task.Date = task.Date.AddSeconds(45.0);
                                        // The task is added before _ReadData, and the lock is
                                        // released first. The reply handler runs on the serial
                                        // thread while ReadRegisters waits up to 5 s, so it must
                                        // be able to lock _retryQueue and find this task.
                                        _retryQueue.Add(task);
                                    }

                                    // Blocks up to 5 s inside ReadRegisters for electric meters;
                                    // other device types return at once.
                                    _ReadData(task.DeviceType, task.DeviceAddress);
                                    evtType = WorkerEventType.ReadRetry;
                                }
                                else
                                {
                                    // Retry count already zero, an error
                                    // occured
                                    Stats.ErrorCount++;
                                    evtType = WorkerEventType.ReadError;
                                }
                                #endregion
                                #endregion
                            }
                            catch (Exception)
                            {
                                // Same bookkeeping as the normal path, for a send that threw.
                                if (task.RetryCount > 0)
                                {
                                    lock (_retryQueue)
                                    {
                                        task.RetryCount--;

                                        // WARNING: this add 45 seconds to date
                                        // so that this task is managed last on list
                                        task.Date = task.Date.AddSeconds(45.0);
                                        _retryQueue.Add(task);
                                    }
                                    // No read happened on this path, yet the task is still
                                    // requeued with the same decrement and date shift.
                                    evtType = WorkerEventType.ReadRetry;
                                }
                                else
                                {
                                    Stats.ErrorCount++;
                                    evtType = WorkerEventType.ReadError;
                                }
                            }
                            if (Stats.State == WorkerState.Running)
                            {
                                Stats.State = WorkerState.Standby;
                            }

                            // Notify about task state
                            if (evtType != WorkerEventType.None)
                            {
                                // For ReadRetry or ReadError, bytes is still null, and the date
                                // sent is the shifted one when the task was requeued.
                                OnDataEvent(new WorkerDataEventArgs(
                                    evtType,
                                    DateTime.UtcNow,
                                    _portId,
                                    task.DeviceId,
                                    task.Date,
                                    task.DeviceType,
                                    task.DeviceAddress,
                                    task.LoggerId != 0,
                                    bytes));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Destroy reader
            _reader.OnDataReceived -= _readerDataHandler;
            // The handler is removed before closing, so no reply event reaches this worker after
            // the loop.
            _reader.Close();

            // Cleanup
            _EndWork();
        }

        public override void stopWork()
        {
            base.stopWork();

            HasError = false;

            _queue.Release();
        }

        /// <summary>
        /// Only the two electric meter types send a request. Any other type sends nothing, yet the
        /// caller has already queued the task for retry.
        /// </summary>
        private void _ReadData(DeviceType deviceType, string address)
        {
            switch (deviceType)
            {
                case DeviceType.dtElectricMeter:
                case DeviceType.dtElectricMeterPlus:
                    _reader.ReadRegisters(address);
                    break;
            }
        }
        /// <summary>
        /// Replies are acted on only in Standby or Running, so a reply that arrives while Paused or
        /// in Error is dropped. The address match uses string Equals, so case and separator must be
        /// identical.
        /// </summary>
        private void _AmrnetReader_DataReceivedHandler(
            object sender,
            AmrnetDataEventArgs e)
        {
            ReadPortTask task;

            if ((Stats.State == WorkerState.Standby ||
                Stats.State == WorkerState.Running))
            {
                lock (_retryQueue)
                {
                    // Look for the task and remove from retry queue
                    task = _retryQueue.Find(delegate(ReadPortTask t)
                    {
                        return e.Address.Equals(t.DeviceAddress);
                    });
                    // Successful finding
                    if (!task.Equals(default(ReadPortTask)))
                    {
                        // Only that first match is removed, so duplicate tasks for one address
                        // need one reply each.
                        _retryQueue.Remove(task);
                        Stats.DataCount++;      // update data count

                        // Notify about finished task
                        OnDataEvent(new WorkerDataEventArgs(
                            WorkerEventType.ReadResponse,
                            DateTime.UtcNow,
                            _portId,
                            task.DeviceId,
                            task.Date,
                            task.DeviceType,
                            task.DeviceAddress,
                            task.LoggerId != 0,
                            e.Data));
                    }
                }
            }
        }

        public override bool ResetDevice(string address, DeviceType type)
        {
            // Does nothing and always reports success.
            return true;
        }

        public override bool SendCommand(string payload)
        {
            // Does nothing and always reports success.
            return true;
        }
    }
}
