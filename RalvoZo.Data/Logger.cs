/*
 * Formats log lines and hands them to whoever subscribed to OnLogMessage; this class writes
 * nothing anywhere itself. Each level helper, Critical through Debug, forwards to Log with or
 * without a tag. Log builds the text only when at least one handler is attached, so logging with
 * no subscriber costs almost nothing.
 */
using System;

namespace RalvoZo.Data {
    public class Logger {
        public delegate void OnLogMessageEventHandler(object sender, LogEventArgs e);

        public event OnLogMessageEventHandler OnLogMessage;
        /// <summary>
        /// The fields are time, level, the optional tag block, then the message; for example
        /// 14:03:07  [ Error ], a tab, [ Net ], a tab, then Timeout, or with no tag the same line
        /// without the bracketed tag.
        /// </summary>
        private const string LOG_MESSAGE_FORMAT = "{0}  [ {1} ]{2}\t{3}";

        public void Log(LogLevel level, string message, string tag){
            // Copying the event to a local first means a handler removed on another thread between
            // the null check and the call cannot cause a null invocation.
            OnLogMessageEventHandler handler = OnLogMessage;
            if (handler != null){
                string tagStr = string.Empty;
                // A null or empty tag leaves tagStr empty, so no tag block appears.
                if (!string.IsNullOrEmpty(tag)){
                    tagStr = string.Format("\t[ {0} ]", tag);
                }
                handler(this, new LogEventArgs(string.Format(
                LOG_MESSAGE_FORMAT, 
                DateTime.Now.ToString("HH:mm:ss"), 
                level, 
                tagStr, 
                message
                )));
            }
        }

        public void Critical(string message){
            Log(LogLevel.Critical, message, null);
        }

        public void Critical(string tag, string message){
            Log(LogLevel.Critical, message, tag);
        }

        public void Error(string message){
            Log(LogLevel.Error, message, null);
        }

        public void Error(string tag, string message){
            Log(LogLevel.Error, message, tag);
        }

        public void Warning(string message){
            Log(LogLevel.Warning, message, null);
        }

        public void Warning(string tag, string message){
            Log(LogLevel.Warning, message, tag);
        }

        public void Info(string message){
            Log(LogLevel.Info, message, null);
        }

        public void Info(string tag, string message){
            Log(LogLevel.Info, message, tag);
        }

        public void Debug(string message){
            Log(LogLevel.Debug, message, null);
        }

        public void Debug(string tag, string message){
            Log(LogLevel.Debug, message, tag);
        }
    }
}
