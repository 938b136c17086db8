/*
 * Packages one worker's device data for event handlers. The event type and worker id sit at the
 * top level, and a WorkerTask holds the device details and payload. The worker id is reused as the
 * task's port id.
 */
using System;

namespace RalvoZo.Data {
    public class WorkerDataEventArgs : EventArgs {
        public DateTime Date { get; private set; }

        public WorkerEventType Type { get; private set; }

        public uint WorkerId { get; private set; }

        public WorkerTask Task { get; private set; }

        public WorkerDataEventArgs (WorkerEventType eventType, DateTime eventDate, uint workerId, uint deviceId, DateTime date, DeviceType deviceType,
                                    string deviceAddress, bool isLogger, byte[] payload) {
            // Both Date and the task's Date come from the date argument.
            Date = date;
            Type = eventType;
            WorkerId = workerId;
            Task = new WorkerTask(){ 
                Date = date,
                CommPortId = workerId,
                DeviceId = deviceId,
                DeviceType = deviceType,
                DeviceAddress = deviceAddress,
                IsLogger = isLogger,
                Payload = payload
            };
        }
    }
}
