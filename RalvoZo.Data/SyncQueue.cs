/*
 * A thread-safe FIFO queue: producers call Send, and consumers block in Receive until an item
 * arrives or Release is called. Every access to the inner Queue happens under one lock object,
 * which also serves as the Monitor for Wait and Pulse. The contents can be saved to a file and
 * reloaded through QueueSerializer, which writes the whole Queue with BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RalvoZo.Data {
    public class SyncQueue<T>{
        /// <summary>
        /// Once Release sets this false, Send drops new items and Receive returns false even when
        /// items remain.
        /// </summary>
        private bool _continue = true;
        private Queue<T> _queue = new Queue<T>();
        private readonly Object _listLock = new Object();

        public SyncQueue(){}

        /// <summary>
        /// An existing file's saved queue replaces the empty one; a missing file leaves the queue
        /// empty.
        /// </summary>
        public SyncQueue(string filename){
            lock (_listLock){
                if (File.Exists(filename)) _queue = QueueSerializer<T>.Deserialize(filename);
            }
        }

        public int Count{
            get{
                lock (_listLock){ return _queue.Count; }
            }
        }

        public void Serialize(string filename){
            lock (_listLock){
                QueueSerializer<T>.Serialize(filename, _queue);
            }
        }
       
        public void Send(T o){
            lock (_listLock){
                if (_continue) _queue.Enqueue(o);
                // Pulse wakes one waiting receiver, and it is sent even when the item was dropped
                // after release.
                Monitor.Pulse(_listLock);
            } 
        }
        
        public bool Receive(ref T o){
            return Receive(ref o, true);
        }
        
        public bool Receive(ref T o, bool waitForItem){
            bool bResult;
            lock(_listLock){
                // The loop rechecks after each wake, so a receiver that loses the item to another
                // thread waits again; with waitForItem false it never blocks.
                while ((_queue.Count == 0) && (_continue) && (waitForItem != false)){
                    Monitor.Wait(_listLock);
                }
                // On a false result, o keeps whatever value the caller passed in.
                if ((_queue.Count > 0) && (_continue)){
                    o = _queue.Dequeue();
                    bResult = true;
                } else bResult = false;
            }
            return bResult;
        }

        public void Release(){
            lock (_listLock){
                _continue = false;
                // Every blocked receiver is woken, so each one sees the release and returns.
                Monitor.PulseAll(_listLock);
            }
        }
        
    }

    public class QueueSerializer<T>{
        public static void Serialize(string filename, Queue<T> queue){
            // FileMode.Create overwrites an existing file.
            using (Stream fStream = File.Open(filename, FileMode.Create)){
                BinaryFormatter binFormat = new BinaryFormatter();
                binFormat.Serialize(fStream, queue);
            }
        }

        public static Queue<T> Deserialize(string filename){
            using (Stream fStream = File.Open(filename, FileMode.Open)){
                BinaryFormatter binFormat = new BinaryFormatter();
                // The cast throws if the file holds something other than a Queue<T>.
                Queue<T> queue = (Queue<T>)binFormat.Deserialize(fStream);
                return queue;
            }
        }
    }
}
