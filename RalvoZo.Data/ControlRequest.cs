/*
 * Holds one parsed control call: its HTTP method, target module, action and JSON parameters.
 */
using LitJson;

namespace RalvoZo.Data {
    public class ControlRequest {
        public string HttpMethod { get; set; }

        public ControlListenerModule Module{ get; set; }
        
        public ControlListenerAction Action{ get; set; }
        
        public JsonData Params { get; set; }
    }
}
