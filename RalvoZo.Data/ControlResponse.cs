/*
 * Result returned for a control request: a success flag, a message and a numeric code.
 */
namespace RalvoZo.Data {
    public class ControlResponse {
        public bool success { get; set; }
        
        public string message { get; set; }
        
        public long code { get; set; }
    }
}
