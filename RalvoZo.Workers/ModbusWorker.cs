/*
 * Runs one port's read loop: it takes read tasks from a queue, reads each device through the
 * matching Modbus reader, serializes the result and reports each stage as a data event. Tasks come
 * from the queue's senders and from history loggers, whose periodic ticks are turned into queued
 * tasks on the thread pool. Logger results go to their logger, while other results count in Stats
 * and travel only in the event. Failed reads go to the retry queue with a later date until their
 * RetryCount runs out. Logger state is kept both in _loggers and in the history log table, and the
 * two are updated together.
 */
using System;
using System.Net.Sockets;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using Modbus.Device;
using Modbus.Utility;
using RalvoZo.Data;
using RalvoZo.Data.Tables;
using Data = RalvoZo.Data;
using Payload = RalvoZo.Data.Payload;

namespace RalvoZo.Workers
{
    public class ModbusWorker : PortWorker
    {
        /*** fields ***/
        private HistoryLogs _hlogsTable;
        /// <summary>
        /// The started loggers of this port, keyed by id. An id stays here only while its logger is
        /// started and subscribed to _HistoryLogEventHandler.
        /// </summary>
        private Dictionary<uint, HistoryLogger> _loggers;

        /*** ctor ***/
        public ModbusWorker(PortSettings p, Storage storage, string database, TickTimer ticker, TickTimer retryTicker): 
            base(p, storage, database, ticker, retryTicker)
        {
            _hlogsTable = new HistoryLogs(_conn);
            _loggers = new Dictionary<uint, HistoryLogger>();
        }

        /*** methods ***/
        public override void doWork()
        {
            // Loggers that an earlier stopWork left paused are restarted each time the loop
            // begins.
            _InitWork();
            _ResumeLoggers();
            while (!_stopWork)
            {
                ReadPortTask task = new ReadPortTask();
                try
                {
                    // On false nothing is read, and the loop goes back to check _stopWork.
                    if (_queue.Receive(ref task))
                    {
                        // A task taken while paused is held here, not dropped, until Resume pulses
                        // _resumeLock. The state is read again under the lock that Resume holds, so
                        // a Resume just before the wait is not missed.
                        if (Stats.State == WorkerState.Paused)
                        {
                            lock (_resumeLock) { if (Stats.State == WorkerState.Paused) Monitor.Wait(_resumeLock); }
                        }
                        // An error state holds the task in the same way until _errorLock is
                        // pulsed.
                        if (Stats.State == WorkerState.Error)
                        {
                            lock (_errorLock) { if (Stats.State == WorkerState.Error) Monitor.Wait(_errorLock); }
                        }
                        // A stop during either wait drops the held task instead of reading it.
                        if (_stopWork) continue;
                        byte[] data = null;
                        WorkerEventType eventType = WorkerEventType.None;
                        Stats.State = WorkerState.Running;
                        // The task date is local time, while the event stamp is UTC; a retry moves
                        // the local date forward.
                        task.Date = DateTime.Now;
                        OnDataEvent(new WorkerDataEventArgs(WorkerEventType.ReadRequest, DateTime.UtcNow, _portId, task.DeviceId,
                            task.Date, task.DeviceType, task.DeviceAddress, task.LoggerId != 0, null));
                        try
                        {
                            // Readers swallow their own errors and return false, so a failed read
                            // arrives here as null. The catch below gets exceptions such as
                            // byte.Parse failing on an address that is not a number from 0 to 255.
                            data = _ReadData(task.DeviceType, task.DeviceAddress);
                            if (data != null)
                            {
                                // Logger tasks give their data to the logger and are not counted
                                // in DataCount. If the logger was stopped in the meantime, the
                                // data is passed to no logger, but the response event is still
                                // raised.
                                if (task.LoggerId > 0)
                                {
                                    if (_loggers.ContainsKey(task.LoggerId))
                                    {
                                        _loggers[task.LoggerId].LogData(data);
                                    }
                                }
                                else Stats.DataCount++;
                                eventType = WorkerEventType.ReadResponse;
                            }
                            else if (task.RetryCount > 0)
                            {
                                // Each retry uses up one RetryCount and is dated 45 seconds later.
                                // A logger task that starts at 4 can be re-queued four times
                                // before it ends as a ReadError.
                                lock (_retryQueue)
                                {
                                    task.RetryCount--;
                                    task.Date = task.Date.AddSeconds(45);
                                    _retryQueue.Add(task);
                                }
                                eventType = WorkerEventType.ReadRetry;
                            }
                            else
                            {
                                Stats.ErrorCount++;
                                eventType = WorkerEventType.ReadError;
                            }
                        }
                        catch(Exception)
                        {
                            // Same retry rule as for a null result.
                            if (task.RetryCount > 0)
                            {
                                lock (_retryQueue)
                                {
                                    task.RetryCount--;
                                    task.Date = task.Date.AddSeconds(45);
                                    _retryQueue.Add(task);
                                }
                                eventType = WorkerEventType.ReadRetry;
                            }
                            else
                            {
                                Stats.ErrorCount++;
                                eventType = WorkerEventType.ReadError;
                            }
                        }
                        // State goes back to Standby only if nothing set pause or error during the
                        // read.
                        if (Stats.State == WorkerState.Running)
                        {
                            Stats.State = WorkerState.Standby;
                        }
                        if (eventType != WorkerEventType.None)
                        {
                            // For retry and error events data is null; only a response carries the
                            // payload.
                            OnDataEvent(new WorkerDataEventArgs(eventType, DateTime.UtcNow, _portId, task.DeviceId,
                            task.Date, task.DeviceType, task.DeviceAddress, task.LoggerId != 0, data));
                        }
                    }
                }
                catch(Exception) { }
            }
            _EndWork();
        }

        public override void stopWork()
        {
            _PauseLoggers();                // pause all history loggers
            base.stopWork();                // call base class
            // Resume wakes a loop waiting in the paused state, so it can reach the _stopWork check
            // and leave.
            Resume();
            HasError = false;
            _queue.Release();               // resume blocked thread for stop
        }

        /// <summary>
        /// Saves the new logger in the table first, and creates and starts it only when the insert
        /// returns a non-zero id. period is in minutes: the table stores it as given, and the
        /// logger gets milliseconds, so 15 becomes 900000. The uint product stays exact only up to
        /// 71582 minutes.
        /// </summary>
        public bool startLogger(uint period, DeviceType type, uint device, string address, uint input)
        {
            HistoryLoggerParams logParams = new HistoryLoggerParams();
            logParams.Date = DateTime.Now;
            logParams.DeviceId = device;
            logParams.DeviceType = type;
            logParams.Address = address;
            logParams.Input = input;
            logParams.Interval = (uint)(period * 60 * 1000);
            logParams.Id = _hlogsTable.Insert(logParams.Date, device, _portId, address, (uint)type, input, period, (uint)HistoryLoggerStatus.started);
            if (logParams.Id > 0)
            {
                HistoryLogger item = new HistoryLogger(logParams, _storage, Data.Database.Type.SQLITE, false);
                item.OnLogRequest += _HistoryLogEventHandler;
                // Dictionary.Add throws if a logger with this id is already in the dictionary.
                _loggers.Add(item.Id, item);
                item.Start();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Creates and registers the logger, and marks its row started, only when the id is new. A
        /// logger whose id is already present is simply started again.
        /// </summary>
        public void resumeLogger(HistoryLoggerParams logParams)
        {
            if (!_loggers.ContainsKey(logParams.Id))
            {
                HistoryLogger item = new HistoryLogger(logParams, _storage, Data.Database.Type.SQLITE, true);
                item.OnLogRequest += _HistoryLogEventHandler;
                _loggers.Add(item.Id, item);
                _hlogsTable.UpdateStatus(logParams.Id, HistoryLoggerStatus.started);
            }
            _loggers[logParams.Id].Start();
        }

        /// <summary>
        /// Unsubscribes before removing, so the removed logger can no longer queue reads, then
        /// marks the row stopped. An unknown id returns false and leaves the table as it was.
        /// </summary>
        public bool stopLogger(uint id)
        {
            if (_loggers.ContainsKey(id))
            {
                _loggers[id].Stop();
                _loggers[id].OnLogRequest -= _HistoryLogEventHandler;
                _loggers.Remove(id);
                _hlogsTable.UpdateStatus(id, HistoryLoggerStatus.stopped);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops and unsubscribes every logger and empties the dictionary, then updates this port's
        /// rows in the table. The next _ResumeLoggers selects paused rows to restart them.
        /// </summary>
        private void _PauseLoggers()
        {
            if (_loggers.Count > 0)
            {
                foreach(var item in _loggers)
                {
                    item.Value.Stop();
                    item.Value.OnLogRequest -= _HistoryLogEventHandler;
                }
                _loggers.Clear();
                _hlogsTable.UpdateStatusByPortId(_portId, HistoryLoggerStatus.paused, HistoryLoggerStatus.started);
            }
        }

        /// <summary>
        /// Turns each paused row of this port back into parameters and passes it to resumeLogger.
        /// The stored interval is in minutes, as startLogger saves it, and is converted to
        /// milliseconds the same way.
        /// </summary>
        private void _ResumeLoggers()
        {
            _hlogsTable.UpdateStatusByPortId(_portId, HistoryLoggerStatus.paused, HistoryLoggerStatus.started);     // to be sure
            var rows = _hlogsTable.SelectByStatus(_portId, HistoryLoggerStatus.paused);
            if (!object.Equals(rows, null))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var row = rows[i];
                    HistoryLoggerParams logParams = new HistoryLoggerParams();
                    logParams.Id = uint.Parse(row["Id"].ToString());
                    logParams.Date = Convert.ToDateTime(row["Date"].ToString());
                    logParams.DeviceId = uint.Parse(row["DeviceId"].ToString());
                    logParams.DeviceType = (DeviceType)uint.Parse(row["Type"].ToString());
                    logParams.Address = row["Address"].ToString();
                    logParams.Input = uint.Parse(row["Input"].ToString());
                    logParams.Interval = uint.Parse(row["Interval"].ToString()) * 60 * 1000;
                    resumeLogger(logParams);
                }
            }
        }

        /// <summary>
        /// Builds a new reader for each read, so every call opens and closes its own connection
        /// with the worker's port settings. Returns the serialized payload, or null when the reader
        /// fails or the device type has no case here; doWork treats null as a failed read.
        /// </summary>
        private byte[] _ReadData(DeviceType deviceType, string address)
        {
            byte[] payload = null;

            switch (deviceType)
            {
            case DeviceType.triphasicAnret:         // triphasic anret
            case DeviceType.triphasicAnretNoCT:     // triphasic anret wo ct
            {
                Payload.TriphasicParams data = new Payload.TriphasicParams();
                TriphasicAnretReader reader = new TriphasicAnretReader();
                if (reader.ReadRegisters(_portSettings, byte.Parse(address), ref data))
                {
                    payload = PayloadSerializer<Payload.TriphasicParams>.Serialize(data);
                }
            }   break;
            case DeviceType.monophasicAnret:        // monophasic anret
            {
                Payload.MonophasicParams data = new Payload.MonophasicParams();
                MonophasicAnretReader reader = new MonophasicAnretReader();
                if (reader.ReadRegisters(_portSettings, byte.Parse(address), ref data))
                {
                    payload = PayloadSerializer<Payload.MonophasicParams>.Serialize(data);
                }
            }   break;
            case DeviceType.contaxNet:              // contax net (h, g, n, th)
            {
                Payload.ContaxParams data = new Payload.ContaxParams();
                ContaxNetReader reader = new ContaxNetReader();
                if (reader.ReadRegisters(_portSettings, byte.Parse(address), ref data))
                {
                    payload = PayloadSerializer<Payload.ContaxParams>.Serialize(data);
                }
            }   break;
            case DeviceType.triphasicContaxRN:              // contax RN
            case DeviceType.triphasicContaxRD:              // contax RD
            case DeviceType.triphasicContaxRDThousands:     // contax RD, thousands
            case DeviceType.triphasicContaxRT:              // contax RT
            {
                Payload.TriphasicParams data = new Payload.TriphasicParams();
                TriphasicContaxReader reader = new TriphasicContaxReader();
                // The RD thousands and RT models report currents and powers with the 1000 divisor;
                // RN and plain RD use 100.
                bool useThousands = deviceType == DeviceType.triphasicContaxRDThousands || deviceType == DeviceType.triphasicContaxRT;
                if (reader.ReadRegisters(_portSettings, byte.Parse(address), ref data, useThousands))
                {
                    payload = PayloadSerializer<Payload.TriphasicParams>.Serialize(data);
                }
            }   break;
            case DeviceType.monophasicContaxRN:     // contax RN
            {
                Payload.MonophasicParams data = new Payload.MonophasicParams();
                MonophasicContaxReader reader = new MonophasicContaxReader();
                if (reader.ReadRegisters(_portSettings, byte.Parse(address), ref data))
                {
                    payload = PayloadSerializer<Payload.MonophasicParams>.Serialize(data);
                }
            }   break;
            case DeviceType.threeInOneContax:       // 3in1 contax
            {
                Payload.ContaxDtsParams data = new Payload.ContaxDtsParams();
                ThreeInOneContaxReader reader = new ThreeInOneContaxReader();
                if (reader.ReadRegisters(_portSettings, byte.Parse(address), ref data))
                {
                    payload = PayloadSerializer<Payload.ContaxDtsParams>.Serialize(data);
                }
            }   break;

            default:
                break;
            }

            return payload;
        }

        /// <summary>
        /// State object for the thread-pool callback, carrying the logger's parameters and the
        /// queue to post to.
        /// </summary>
        class QueueLoggerWorkTask
        {
            public HistoryLoggerParams LogParams;
            public SyncQueue<ReadPortTask> Queue;
        }
        private void _ThreadQueueLoggerWork(Object stateInfo)
        {
            QueueLoggerWorkTask taskData = (QueueLoggerWorkTask)stateInfo;
            ReadPortTask task = new ReadPortTask();
            task.Date = DateTime.Now;
            task.DeviceId = taskData.LogParams.DeviceId;
            task.DeviceType = taskData.LogParams.DeviceType;
            task.DeviceAddress = taskData.LogParams.Address;
            task.LoggerId = taskData.LogParams.Id;
            // Each logger read gets four retries, spent in doWork.
            task.RetryCount = 4;
            if (taskData.Queue != null)
            {
                taskData.Queue.Send(task);
            }
        }

        private void _HistoryLogEventHandler(object sender, Data.TickEventArgs e)
        {
            // Ticks that come while the worker is in any other state are dropped rather than
            // queued, so the logger skips those periods.
            if (Stats.State == WorkerState.Standby || Stats.State == WorkerState.Running)
            {
                HistoryLogger item = (HistoryLogger)sender;
                // Skips loggers whose parameters are still the default, or whose id is 0.
                if (!object.Equals(item.Params, default(HistoryLoggerParams)) && item.Params.Id > 0)
                {
                    QueueLoggerWorkTask taskData = new QueueLoggerWorkTask();
                    taskData.Queue = _queue;
                    taskData.LogParams = item.Params;
                    // The task is sent to the queue from a pool thread rather than from inside the
                    // logger's event.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(_ThreadQueueLoggerWork), taskData);
                }
            }
        }

        public override bool SendCommand(string payload)
        {
            return true;
        }

        public override bool ResetDevice(string address, DeviceType type)
        {
            return true;
        }
    }
}
