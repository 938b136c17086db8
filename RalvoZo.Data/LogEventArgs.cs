using System;

namespace RalvoZo.Data {
    /// <summary>
    /// Carries one formatted log line.
    /// </summary>
    public class LogEventArgs : EventArgs {
        public readonly string Message;

        public LogEventArgs(string message){
            Message = message;
        }
    }
}
