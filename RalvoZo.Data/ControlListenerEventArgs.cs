/*
 * Passes a control request and its time to handlers; Response starts null and is the one field a
 * handler can fill in as the answer.
 */
using System;

namespace RalvoZo.Data {
    public class ControlListenerEventArgs : EventArgs {
        public readonly DateTime Date;
        public readonly ControlRequest Request;
        public ControlResponse Response;

        public ControlListenerEventArgs(DateTime date, ControlRequest request){
            Date = date;
            Request = request;
            Response = null;
        }
    }
}
