using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading;

namespace RalvoZo.Service
{
    /// <summary>
    /// This class implements HTTP listener for incoming control requests
    /// </summary>
    public class ControlListener
    {
        /// <summary>
        /// listener port on localhost
        /// </summary>
        public static string UriPrefix = string.Format("http://{0}:{1}/", "localhost", 9022);

        // username for http authorization
        private static string AUTH_USER = "xeauth";

        /// <summary>
        /// Delegate for event handling events
        /// </summary>
        /// <param name="sender">event initiator</param>
        /// <param name="e">event context</param>
        public delegate void ControlListenerEventHandler(object sender, RalvoZo.Data.ControlListenerEventArgs e);

        /// <summary>
        /// Event for exact device request (getting device info, geting online data)
        /// </summary>
        public event ControlListenerEventHandler OnDeviceRequest;

        /// <summary>
        /// Event for serial port control
        /// </summary>
        public event ControlListenerEventHandler OnPortRequest;

        /// <summary>
        /// Event for service control requests
        /// </summary>
        public event ControlListenerEventHandler OnServiceRequest;

        /// <summary>
        /// Event for exact worker request (starting up worker loop, getting scheduled event info etc.)
        /// </summary>
        public event ControlListenerEventHandler OnWorkerRequest;

        /// <summary>
        /// Event for exact logger request (getting log data, clearing logs etc.)
        /// </summary>
        public event ControlListenerEventHandler OnLoggerRequest;

        /// <summary>
        /// Event for getting/updating service settings
        /// </summary>
        public event ControlListenerEventHandler OnSettingsRequest;

        /// <summary>
        /// Event for requesting list of serial ports in system
        /// </summary>
        public event ControlListenerEventHandler OnSystemPortsRequest;


        private Thread _thread;
        private HttpListener _httpListener;
        private string _authKey;


        /// <summary>
        /// Initializes a new instance of <see cref="ControlListener"/> .
        /// </summary>
        /// <param name="authKey">authorization key used on requests</param>
        /// <remarks>
        /// Since listener should be authorized we should provide auth key
        /// </remarks>
        public ControlListener(string authKey)
        {
            // This key is compared with the Basic password of each request.
            _authKey = authKey;

            // prepare listener
            _httpListener = new HttpListener();
            // The prefix is bound to localhost only, so only local clients can reach the listener.
            _httpListener.Prefixes.Add(UriPrefix);
            // Basic authentication sends the key in base64 on every request, so it is readable to
            // anyone who can see the traffic.
            _httpListener.AuthenticationSchemes = AuthenticationSchemes.Basic;

            // prepare thread
            _thread = new Thread(_MainLoop);
        }

        /// <summary>
        /// Starts the listener
        /// </summary>
        /// <param name="background">Sets thread is background or not</param>
        public void Start(bool background)
        {
            _thread.IsBackground = background;
            // A Thread can be started only once, so Start must not be called again after Stop.
            _thread.Start();
        }

        // main listener loop
        void _MainLoop()
        {
            _httpListener.Start();
            while (_httpListener.IsListening)
            {
                _ProcessRequest();
            }
        }

        /// <summary>
        /// Stops listening
        /// </summary>
        public void Stop()
        {
            // Stopping the listener ends the IsListening loop. A background thread is not joined,
            // because it dies with the process anyway; the flag is read first, while the thread
            // still runs.
            bool background = _thread.IsBackground;
            _httpListener.Stop();
            if (!background)
            {
                _thread.Join();
            }
        }

        // serves the client
        void _ProcessRequest()
        {
            IAsyncResult result = _httpListener.BeginGetContext(new AsyncCallback(_ListenerCallback), _httpListener);
            // The loop blocks until a request has been received. The callback may still be running
            // when the next BeginGetContext is issued, so handlers can run concurrently.
            result.AsyncWaitHandle.WaitOne();
        }

        // called async for serving the client
        void _ListenerCallback(IAsyncResult result)
        {
            HttpListener listener = result.AsyncState as System.Net.HttpListener;
            // After Stop the callback still fires for the pending BeginGetContext; EndGetContext
            // would throw then, so it is skipped.
            if (listener.IsListening)
            {
                var context = listener.EndGetContext(result);

                // prepare client response
                HttpListenerResponse response = context.Response;

                // Only the fixed user name together with the key given to the constructor is
                // accepted. Any other identity, including a missing one, gets an empty 401.
                if (context.User.Identity is HttpListenerBasicIdentity &&
                    (context.User.Identity as HttpListenerBasicIdentity).Name == AUTH_USER && (context.User.Identity as HttpListenerBasicIdentity).Password == _authKey)
                {
                    // default response message
                    Data.ControlResponse respObject = new Data.ControlResponse
                    {
                        code = (long)HttpStatusCode.BadRequest,
                        success = false,
                        message = "Bad request."
                    };

                    // get request info; do check if request can be processed
                    Data.ControlRequest conReq = ParseRequest(context.Request);
                    // DISABLED, a missing handler or a handler that leaves Response null all fall
                    // through to the default 400 body below, while the HTTP status stays 200.
                    if (conReq.Module != Data.ControlListenerModule.DISABLED)
                    {
                        // ok looks like there is a possibility request is processable. let's try to find appropriate action
                        ControlListenerEventHandler callbackHandler = null;
                        switch (conReq.Module)
                        {
                            case Data.ControlListenerModule.SERVICE:
                                callbackHandler = OnServiceRequest;
                                break;

                            case Data.ControlListenerModule.SETTINGS:
                                callbackHandler = OnSettingsRequest;
                                break;

                            case Data.ControlListenerModule.SYSTEM:
                                callbackHandler = OnSystemPortsRequest;
                                break;

                            case Data.ControlListenerModule.PORTS:
                                callbackHandler = OnPortRequest;
                                break;

                            case Data.ControlListenerModule.WORKER:
                                callbackHandler = OnWorkerRequest;
                                break;

                            case Data.ControlListenerModule.LOGGER:
                                callbackHandler = OnLoggerRequest;
                                break;

                            case Data.ControlListenerModule.DEVICE:
                                callbackHandler = OnDeviceRequest;
                                break;
                        }

                        // if we found callback handler let's call it
                        if (callbackHandler != null)
                        {
                            var args = new Data.ControlListenerEventArgs(DateTime.UtcNow, conReq);
                            // Handlers run on the listener's callback thread; a handler that throws,
                            // for example on a parameter that the request lacks, leaves the default
                            // 400 body.
                            try
                            {
                                callbackHandler(this, args);
                            }
                            catch (Exception)
                            {
                                args.Response = null;
                            }

                            // response check
                            if (args.Response != null)
                            {
                                respObject = args.Response;
                            }
                        }
                    }

                    byte[] resp = null;

                    // check if response is a simple message to string type
                    if (conReq.Module != Data.ControlListenerModule.SYSTEM)
                    {
                        resp = Encoding.UTF8.GetBytes(LitJson.JsonMapper.ToJson(respObject));
                    }
                    else
                    {
                        resp = Encoding.UTF8.GetBytes(respObject.message);
                    }

                    // set response headers and output stream
                    response.StatusCode = (int) HttpStatusCode.OK;
                    // The length must be set before the first write, because HttpListener sends
                    // the headers on that write.
                    response.ContentLength64 = resp.Length;
                    System.IO.Stream output = response.OutputStream;
                    output.Write(resp, 0, resp.Length);
                    output.Close();
                }
                else
                {
                    // at first set response headers
                    response.StatusCode = (int) HttpStatusCode.Unauthorized;
                    response.ContentLength64 = 0;
                }

                // The response is closed on both paths, so the client never waits for a body that
                // doesn't come.
                response.Close();
            }
        }


        /// <summary>
        /// Parse the request for getting control flow, module and action names
        /// </summary>
        /// <remarks>
        /// Request may be (for now) of GET and POST type. GET request's can't handle request data.
        /// If we would make some POST request (even without keys) the data will be sent as a pair of 
        /// key and value separated by equals and every pair separated by &amp; symbol
        /// </remarks>
        /// <param name="request">HTTP request object</param>
        /// <returns>Control request object contains method, module and action names and request parameters as JSON serialized</returns>
        public static Data.ControlRequest ParseRequest(HttpListenerRequest request)
        {
            Data.ControlRequest context = new Data.ControlRequest();

            // set module and action name if exist in request url
            string[] moduleNames = Enum.GetNames(typeof(Data.ControlListenerModule));
            string[] actionNames = Enum.GetNames(typeof(Data.ControlListenerAction));
            // RawUrl keeps any query string, so "/logger/get?x=1" gives "get?x=1" as the second
            // segment, which then matches no action.
            string[] urlParts = request.RawUrl.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            {
                // set module and action based on url parts
                if (urlParts.Length > 0)
                {
                    var moduleIndex = Array.FindIndex(moduleNames, s => s.ToLower() == urlParts[0]);
                    // Index 0 of the module names is never accepted here, so the first enum member
                    // can't be picked from the address; it and unknown names both end up as
                    // DISABLED. The match is case-sensitive against the lower-cased names, so the
                    // path segment must be all lower case.
                    if (moduleIndex > 0)
                        context.Module = (Data.ControlListenerModule)moduleIndex;
                    else
                        context.Module = Data.ControlListenerModule.DISABLED;
                }
                if (urlParts.Length > 1)
                {
                    var actionIndex = Array.FindIndex(actionNames, s => s.ToLower() == urlParts[1]);
                    // Unlike the module lookup, index 0 is accepted here, so every action name can
                    // be picked; an unknown name falls back to NONE. If the address has fewer than
                    // two segments, Action keeps its default.
                    if (actionIndex >= 0)
                        context.Action = (Data.ControlListenerAction)actionIndex;
                    else
                        context.Action = Data.ControlListenerAction.NONE;
                }
            }

            // set the http method: GET, POST, PUT etc.
            context.HttpMethod = request.HttpMethod;

            // if no data sent (in body) set up to null
            // A charset or other parameter after the media type ("application/json; charset=utf-8")
            // is allowed.
            if (request.HasEntityBody && request.ContentType != null && request.ContentType.Split(';')[0].Trim() == "application/json")
            {
                using (Stream body = request.InputStream)
                using (StreamReader reader = new StreamReader(body, request.ContentEncoding))
                {
                    string requestBody = reader.ReadToEnd();
                    if (!string.IsNullOrEmpty(requestBody))
                    {
                        try
                        {
                            context.Params = LitJson.JsonMapper.ToObject(requestBody);
                        }
                        catch (LitJson.JsonException)
                        {
                            // Invalid JSON reaches no handler and gets the default 400 body.
                            context.Module = Data.ControlListenerModule.DISABLED;
                        }
                    }
                }
            }
            else
            {
                context.Params = null;
            }

            return context;
        }
    }
}
