/*
 * Carries only the time of a timer tick to its event handlers.
 */
using System;

namespace RalvoZo.Data {
    public class TickEventArgs : EventArgs {
        public readonly DateTime Date;

        public TickEventArgs(DateTime date){
            Date = date;
        }
    }
}
