/*
 * Holds per-worker counters and state that several threads may read and write. ErrorCount,
 * DataCount and State each take the same lock for every get and set.
 */
using System;

namespace RalvoZo.Data {
    public class WorkerStats {
        public uint Id;
        public string Description;
        /// <summary>
        /// Id and Description are plain fields outside this lock.
        /// </summary>
        private readonly Object _propLock = new Object();

        private uint _errorCount = 0;
        private uint _dataCount = 0;
        private WorkerState _state;

        /// <summary>
        /// Locking covers single reads and writes only; a read-modify-write such as ErrorCount++
        /// takes the lock twice and is not atomic as a whole.
        /// </summary>
        public uint ErrorCount { 
            get { 
                uint count;
                lock(_propLock){ count = _errorCount;}
                return count;
            }
            set{
                lock(_propLock){ _errorCount = value;}
            }
        }

        public uint DataCount { 
            get { 
                uint count;
                lock(_propLock){ count = _dataCount;}
                return count;
            }
            set{
                lock(_propLock){ _dataCount = value;}
            }
        }

        public WorkerState State { 
            get { 
                WorkerState state;
                lock(_propLock){ state = _state;}
                return state;
            }
            set{
                lock(_propLock){ _state = value;}
            }
        }
    }
}
