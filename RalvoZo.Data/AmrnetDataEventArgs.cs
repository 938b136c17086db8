/*
 * Carries a block of received bytes with its source address and arrival time to event handlers;
 * all three are set once.
 */
using System;

namespace RalvoZo.Data {
    public class AmrnetDataEventArgs : EventArgs {
        public readonly DateTime Date;
        public readonly string Address;
        public readonly byte[] Data;

        public AmrnetDataEventArgs(string address, byte[] data, DateTime date){
            Date = date;
            Address = address;
            Data = data;
        }
    }
}
