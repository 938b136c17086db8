/*
 * Signals a worker event by type, with the worker's id and a time; all three are set in the
 * constructor and read-only outside it.
 */
using System;

namespace RalvoZo.Data {
    public class WorkerEventArgs : EventArgs {
        public DateTime Date { get; private set; }

        public WorkerEventType Type { get; private set; }

        public uint WorkerId { get; private set; }

        public WorkerEventArgs (WorkerEventType eventType, uint workerId, DateTime date) {
            Date = date;
            Type = eventType;
            WorkerId = workerId;
        }
    }
}
