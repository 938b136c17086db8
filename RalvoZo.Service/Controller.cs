/*
 * Runs the metering service. It loads settings from storage, builds one database worker and one
 * port worker for each configured communication port, and runs each worker on its own thread.
 * Every port worker shares the same two tick timers. Worker events are passed on through the
 * controller's own events, and each read response that is not a logger task also becomes a save
 * task for the database worker. Port-service change events start, restart, stop or flag workers.
 * Control-listener requests go to handlers that fill a ControlResponse with code 200 on success or
 * a 30x code otherwise, so Start must run before any worker-targeted request can succeed.
 */
namespace RalvoZo.Service
{
  using RalvoZo.Data;
  using RalvoZo.Workers;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Threading;
  using LitJson;

  public class Controller
  {
    /// <summary>
    /// Tag passed with every log call made by this class, so its entries can be told apart from the
    /// workers' entries.
    /// </summary>
    private const string LOGTAG = "CT";

    #region events

    /// <summary>
    /// Every worker state change is re-raised through OnWorkerEvent, together with the Init and
    /// Unregister events the controller creates itself when a port is inserted or deleted.
    /// </summary>
    public delegate void ControllerWorkerEventHandler(object sender, WorkerEventArgs e);

    public event ControllerWorkerEventHandler OnWorkerEvent;

    public delegate void ControllerWorkerDataEventHandler(object sender, WorkerDataEventArgs e);

    /// <summary>
    /// Raised for every worker data event, after the controller has logged retries and queued save
    /// tasks, so subscribers see an event only after the controller has handled it.
    /// </summary>
    public event ControllerWorkerDataEventHandler OnWorkerDataEvent;

    #endregion

    // Logged state of the service

    public bool IsStarted;

    // Communication port service

    private CommPorts _ports;

    /// <summary>
    /// Created in the constructor; SetLogger can replace it with a non-null logger.
    /// </summary>
    private Logger _logger;

    /// <summary>
    /// First read in the constructor to check the database name, then reloaded with
    /// GetSettings(true) by Start and by the settings request handler.
    /// </summary>
    private Settings _appSettings;

    private Storage _storage;

    /// <summary>
    /// One instance is passed to every port worker, so a single timer paces the reads on all ports.
    /// </summary>
    private TickTimer _ticker;

    /// <summary>
    /// Shared by every port worker in the same way as _ticker, but used for retry tasks.
    /// </summary>
    private TickTimer _retryTicker;

    /// <summary>
    /// Workers keyed by their Id. Start adds the database worker first and the port workers after
    /// it; Stop walks the entries from last to first.
    /// </summary>
    private Dictionary<uint, BaseWorker> _workers = new Dictionary<uint, BaseWorker>();

    /// <summary>
    /// Kept in step with _workers: every Add, Remove and Clear on one is paired with the same call
    /// on the other, so both always hold the same keys.
    /// </summary>
    public Dictionary<uint, WorkerStats> Statistics = new Dictionary<uint, WorkerStats>();

    // Worker event handling references

    private BaseWorker.WorkerEventHandler _workerProcEventHandler;

    /// <summary>
    /// Both delegates are created once in the constructor and used for every attach and detach, so
    /// each worker subscribes to the same handler instances.
    /// </summary>
    private BaseWorker.WorkerDataEventHandler _workerDataEventHandler;

    // Port service event handling references

    private CommPorts.PortsEventHandler _portsEventHandler;

    // timers set period 

    private static int TIMER_READ_PERIOD = 900000; // 15 minutes
    /// <summary>
    /// Both periods are in milliseconds and are read only by the constructor when it builds the two
    /// timers.
    /// </summary>
    private static int TIMER_RETRY_PERIOD = 8000;   // 8 seconds


    /// <summary>
    /// Constructor
    /// </summary>
    public Controller(string dataPath)
    {
      // Rejects both null and "" before any storage, port service or timer exists.
      if (String.IsNullOrEmpty(dataPath))
      {
        throw new ArgumentException("Application data path must be set!");
      }

      // Initialize configuration service

      this._storage = new Storage(dataPath);

      this._appSettings = this._storage.GetSettings();

      // The database name is passed to every worker Start creates and is used to build the port
      // service's file path below, so it is checked before any of these exist.
      if (String.IsNullOrEmpty(this._appSettings.database))
      {
        throw new ArgumentException("Database name must be set!");
      }

      // Initialize Debug Logger

      this._logger = new Logger();

      // Initialize worker event handling references

      this._workerProcEventHandler = new BaseWorker.WorkerEventHandler(this.Worker_EventHandler);

      // The handlers are built before any worker exists because Start and _StartWorker only attach
      // them; they never create them.
      this._workerDataEventHandler = new BaseWorker.WorkerDataEventHandler(this.Worker_DataEventHandler);

      // Initialize port service (meters and loggers are connected in serial ports)

      this._ports = new CommPorts(this._storage.FilePath(this._appSettings.database));

      // Initialize port service event handling references

      this._portsEventHandler = new CommPorts.PortsEventHandler(this.CommPorts_EventHandler);

      // Initialize tick timers

      this._ticker = new TickTimer(TIMER_READ_PERIOD, false);

      // The timers are created only here, once for each controller. Stop stops them and Start
      // starts them again, so a restart reuses the same two instances.
      this._retryTicker = new TickTimer(TIMER_RETRY_PERIOD, false);

    }

    /// <summary>
    /// Starts this instance.
    /// </summary>
    /// <returns></returns>
    public bool Start()
    {
      // Everything up to the timer start is inside the try block, so an exception at any step
      // leads to the cleanup in the catch block.
      try
      {
        this._logger.Info(LOGTAG, "Starting...");
        this._logger.Info(LOGTAG, "Loading configuration.");

        // Settings are reloaded here so that a start after Stop uses configuration changed since
        // the constructor ran.
        this._appSettings = this._storage.GetSettings(true);

        // Initialize database worker ...................

        var _worker = (BaseWorker)new DatabaseWorker(this._storage, this._appSettings.database);

        ((DatabaseWorker)_worker).Tariff = new Tariff(this._appSettings.tariff);

        // The description is copied into the stats object so that readers of Statistics can see
        // which worker each entry belongs to.
        _worker.Description = "DATABASE";

        _worker.Stats.Description = _worker.Description;

        // Dictionary.Add throws ArgumentException for an Id already present, and the catch block
        // below turns that into a failed start.
        this.Statistics.Add(_worker.Id, _worker.Stats);

        this._workers.Add(_worker.Id, _worker);

        // Initialize Modbus workers for available serial ports ...............

        var _settings = this._ports.Load();

        // With no configured ports only the database worker runs, and the only sign of this is the
        // warning.
        if (_settings.Length > 0)
        {
          foreach (PortSettings _port in _settings)
          {
            // Only PortType.serialAmrnet gets an AmrnetWorker; every other type gets a
            // ModbusWorker. For example, a port of any Modbus type becomes a ModbusWorker.
            _worker = _port.Type == PortType.serialAmrnet
              ? (BaseWorker)new AmrnetWorker(_port, this._storage, this._appSettings.database, this._ticker, this._retryTicker)
              : new ModbusWorker(_port, this._storage, this._appSettings.database, this._ticker, this._retryTicker);

            if (_worker != null)
            {
              _worker.Description = _port.Description;

              _worker.Stats.Description = _worker.Description;

              this.Statistics.Add(_worker.Id, _worker.Stats);

              this._workers.Add(_worker.Id, _worker);
            }
          }
        }
        else
        {
          this._logger.Warning(LOGTAG, "No communication ports were found!");
        }

        // Attach event handlers for workers ................................

        for (int i = 0; i < this._workers.Count; i++)
        {
          // No thread starts until every worker has been built and registered, so if a port
          // worker's constructor throws, the catch block finds no live threads.
          _worker = this._workers.ElementAt(i).Value;

          this._AttachWorkerEvents(_worker);

          this._logger.Info(LOGTAG, string.Format("Starting worker '{0}'.", _worker.Description));

          // Events are attached before the thread starts, so the worker's first events already
          // reach the controller.
          _worker.WorkThread.Start();
        }

        // Attach handlers for port service and starts the port watcher ........

        this._ports.OnChange += this._portsEventHandler;

        // The watcher starts only after the map is filled, so port Insert, Update and Delete
        // events find the workers they refer to.
        this._ports.StartWatcher();

        // Fires first readings refresh and retry tasks fetch

        this._ticker.Start(5000);

        // The timers start last, after every worker thread is running. The ticker is given 5000
        // and the retry ticker 6000.
        this._retryTicker.Start(6000);
      }
      catch (Exception)
      {
        // Any failure leaves IsStarted false; workers already started are stopped and every
        // registered one is removed, so a later Start can add the same Ids again.
        this._logger.Critical(LOGTAG, "Error starting the service!");

        // Only workers whose thread is alive are stopped, detached and joined; workers that were
        // registered but never started are simply dropped by the Clear below.
        foreach (var _registered in this._workers.Values)
        {
          if (_registered.WorkThread.IsAlive)
          {
            _registered.stopWork();

            this._DetachWorkerEvents(_registered);

            _registered.WorkThread.Join();
          }
        }

        this.Statistics.Clear();

        this._workers.Clear();

        return false;
      }

      // IsStarted becomes true only after every step of the try block has succeeded.
      this.IsStarted = true;

      this._logger.Info(LOGTAG, "Service running!");

      return true;
    }

    /// <summary>
    /// Stops this instance.
    /// </summary>
    /// <returns></returns>
    public bool Stop()
    {
      try
      {
        // Calling Stop while not started skips all shutdown steps, still logs "Service stopped!"
        // and returns true.
        if (this.IsStarted)
        {
          this._logger.Info(LOGTAG, "Stopping the service...");

          // Stop the tickers

          this._retryTicker.Stop();

          this._ticker.Stop();

          // Stop the workers .............................

          this._ports.StopWatcher();

          this._ports.OnChange -= this._portsEventHandler;

          BaseWorker _worker = null;

          // Workers are stopped from the last entry to the first, the reverse of the order Start
          // went through them.
          for (var i = this._workers.Count - 1; i >= 0; i--)
          {
            _worker = this._workers.ElementAt(i).Value;

            this._logger.Info(LOGTAG, string.Format("Waiting worker '{0}' to stop.", _worker.Description));

            // Each worker follows the same sequence: signal stop, detach events, then Join. Join
            // has no timeout, so Stop blocks until that worker's thread has exited.
            _worker.stopWork();

            this._DetachWorkerEvents(_worker);

            _worker.WorkThread.Join();
          }

          // The maps are cleared only after every thread has been joined.
          this.Statistics.Clear();

          this._workers.Clear();
        }
      }
      catch (Exception)
      {
        this._logger.Critical(LOGTAG, "Error stopping the service!");

        return false;
      }

      this.IsStarted = false;

      this._logger.Info(LOGTAG, "Service stopped!");

      return true;
    }

    public Settings Config
    {
      // Returns whichever settings were loaded most recently; Start and SET_SETTINGS replace the
      // object.
      get { return this._appSettings; }
    }

    public void SetLogger(Logger logger)
    {
      // A null argument is ignored and the current logger is kept.
      if(logger != null)
      {
        this._logger = logger;
      }
    }

    #region Worker management

    // Initialise and starts a new worker

    private bool _StartWorker(PortSettings p)
    {
      // An Id that is already registered creates nothing and returns false.
      if (!this._workers.ContainsKey(p.Id))
      {
        // Picks the worker type by the same rule as Start: serialAmrnet gives an AmrnetWorker, any
        // other type gives a ModbusWorker.
        var _worker = p.Type == PortType.serialAmrnet
          ? (PortWorker)new AmrnetWorker(p, this._storage, this._appSettings.database, this._ticker, this._retryTicker)
          : new ModbusWorker(p, this._storage, this._appSettings.database, this._ticker, this._retryTicker);

        if (_worker != null)
        {
          _worker.Description = p.Description;

          _worker.Stats.Description = _worker.Description;

          // create worker's statistic sampling

          this.Statistics.Add(_worker.Id, _worker.Stats);

          // store and set events

          this._workers.Add(_worker.Id, _worker);

          // Events are attached before the thread starts, the same order Start uses.
          this._AttachWorkerEvents(_worker);

          this._logger.Info(LOGTAG, string.Format("Starting worker '{0}'.", _worker.Description));

          _worker.WorkThread.Start();

          return true;
        }
      }

      // False also covers an Id already in use, which the Update path relies on after a
      // stop.
      return false;
    }

    // Stops and removes a worker

    bool _StopWorker(uint id)
    {
      // An unknown id returns false and changes nothing.
      if (this._workers.ContainsKey(id))
      {
        var _worker = this._workers[id];

        // The entry stays in both maps until Join returns, so the worker remains listed while its
        // thread is winding down.
        _worker.stopWork();

        this._DetachWorkerEvents(_worker);

        this._logger.Info(LOGTAG, string.Format("Waiting worker '{0}' to stop.", _worker.Description));

        _worker.WorkThread.Join();

        this.Statistics.Remove(id);

        return this._workers.Remove(id);
      }

      return false;
    }

    // Signals to a worker to pause processing

    public bool PauseWorker(uint id)
    {
      // Precondition: the id must be registered, because the dictionary indexer throws
      // KeyNotFoundException otherwise; the worker request handler checks ContainsKey before it
      // calls this.
      var _worker = this._workers[id];

      if (_worker != null)
      {
        _worker.Pause();

        return true;
      }

      return false;
    }

    // Signals to a worker to resume processing

    public bool ResumeWorker(uint id)
    {
      // Same precondition as PauseWorker: the id must already be in _workers.
      var _worker = this._workers[id];

      if (_worker != null)
      {
        _worker.Resume();

        return true;
      }

      return false;
    }

    // Signals to a worker to mark its error status

    public bool SetWorkerError(uint id, bool error)
    {
      // Same precondition as PauseWorker. The port events Arrival, Removal and Network call this
      // with the Id of the port that raised the event.
      var _worker = this._workers[id];

      if (_worker != null)
      {
        _worker.HasError = error;

        return true;
      }

      return false;
    }

    #endregion

    #region Event attaching helpers

    private void _AttachWorkerEvents(BaseWorker worker)
    {
      // Port workers subscribe to the four read events and the database worker to the two save
      // events. All six share one data handler, which tells them apart by e.Type, and every worker
      // type gets OnStateChange.
      if (worker.Type == WorkerType.PortWorker)
      {
        worker.OnReadRequest += this._workerDataEventHandler;

        worker.OnReadResponse += this._workerDataEventHandler;

        worker.OnReadError += this._workerDataEventHandler;

        worker.OnReadRetry += this._workerDataEventHandler;
      }

      if (worker.Type == WorkerType.Database)
      {
        worker.OnSaveSuccess += this._workerDataEventHandler;

        worker.OnSaveError += this._workerDataEventHandler;
      }

      worker.OnStateChange += this._workerProcEventHandler;
    }

    /// <summary>
    /// Removes exactly the subscriptions _AttachWorkerEvents adds for the same worker type, so
    /// attach and detach must change together.
    /// </summary>
    private void _DetachWorkerEvents(BaseWorker worker)
    {
      if (worker.Type == WorkerType.PortWorker)
      {
        worker.OnReadRequest -= this._workerDataEventHandler;

        worker.OnReadResponse -= this._workerDataEventHandler;

        worker.OnReadError -= this._workerDataEventHandler;

        worker.OnReadRetry -= this._workerDataEventHandler;
      }

      if (worker.Type == WorkerType.Database)
      {
        worker.OnSaveSuccess -= this._workerDataEventHandler;

        worker.OnSaveError -= this._workerDataEventHandler;
      }

      worker.OnStateChange -= this._workerProcEventHandler;
    }

    #endregion

    #region Event handling functions

    // Worker events ............................................

    private void Worker_EventHandler(object sender, WorkerEventArgs e)
    {
      // The delegate is copied to a local first, so an unsubscribe on another thread between the
      // null check and the call cannot make the call fail.
      ControllerWorkerEventHandler handler = OnWorkerEvent;

      if (handler != null)
      {
        handler(sender, e);
      }
    }

    // Worker data events, enqueue asynchronous saving tasks where applicable...........

    private Regex rx = new Regex(@"^xe:(.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private void Worker_DataEventHandler(object sender, WorkerDataEventArgs e)
    {
      // Retry events are only logged here; they still reach OnWorkerDataEvent below.
      if (e.Type == WorkerEventType.ReadRetry)
      {
        this._logger.Info(LOGTAG, string.Format("Add retry task for device [ADDR: {0}], on port [ID: {1}]", e.Task.DeviceAddress, e.Task.CommPortId));
      }

      if (e.Type == WorkerEventType.ReadResponse)
      {
        // Logger tasks are not turned into save tasks here.
        if (!e.Task.IsLogger)
        {
          // push the save task to the local database 

          var _worker = this._workers[0];

          if (_worker != null && _worker.Type == WorkerType.Database)
          {
            ((DatabaseWorker)_worker).AddSaveDataTask(e.Task);
          }
        }
      }

      ControllerWorkerDataEventHandler handler = OnWorkerDataEvent;

      if (handler != null)
      {
        handler(sender, e);
      }
    }

    // Comm Port service..............................................

    private void CommPorts_EventHandler(object sender, PortsEventArgs e)
    {
      // Insert, Update and Delete change which workers exist; Arrival, Removal and Network only
      // change a worker's error flag.
      switch (e.EventType)
      {
        case PortsEventType.Insert:

          // The Init event is raised only when a new worker actually started, and its sender is
          // the controller, not a worker.
          if (this._StartWorker(e.Port))
          {
            this.Worker_EventHandler(this, new WorkerEventArgs(WorkerEventType.Init, e.Port.Id, DateTime.UtcNow));
          }
          break;

        case PortsEventType.Update:

          // An update stops the old worker and starts a new one from the new settings. If no
          // worker was registered for that Id, nothing is started.
          if (this._StopWorker(e.Port.Id))
          {
            this._StartWorker(e.Port);
          }

          break;

        case PortsEventType.Delete:

          if (this._StopWorker(e.Port.Id))
          {
            // The Unregister event is raised only when a worker was found and removed.
            this.Worker_EventHandler(this, new WorkerEventArgs(WorkerEventType.Unregister, e.Port.Id, DateTime.UtcNow));
          }
          break;

        case PortsEventType.Arrival:

          this.SetWorkerError(e.Port.Id, false);

          break;

        case PortsEventType.Removal:

          this.SetWorkerError(e.Port.Id, true);

          break;

        case PortsEventType.Network:

          // The error flag follows port availability: Available false sets HasError true, and
          // Available true clears it.
          this.SetWorkerError(e.Port.Id, !e.Port.Available);

          break;
      }
    }

    #endregion

    /// <summary>
    /// Attaches the request handlers to a control listener
    /// </summary>
    /// <param name="listener"></param>

    public void AttachListenerEvents(ControlListener listener)
    {
      // Each call adds another subscription, so attaching the same listener twice would run every
      // handler twice for each request.
      listener.OnServiceRequest += _ControlListener_ServiceRequestHandler;

      listener.OnWorkerRequest += _ControlListener_WorkerRequestHandler;

      listener.OnLoggerRequest += _ControlListener_LoggerRequestHandler;

      listener.OnDeviceRequest += _ControlListener_DeviceRequestHandler;

      listener.OnPortRequest += _ControlListener_PortRequestHandler;

      listener.OnSettingsRequest += _ControlListener_SettingsRequestHandler;

      listener.OnSystemPortsRequest += _ControlListener_SystemPortsRequestHandler;
    }

    /// <summary>
    /// Detaches the request handlers from a control listener
    /// </summary>
    /// <param name="listener"></param>

    public void DetachListenerEvents(ControlListener listener)
    {
      // Removes the same seven handlers that AttachListenerEvents adds.
      listener.OnServiceRequest -= _ControlListener_ServiceRequestHandler;

      listener.OnWorkerRequest -= _ControlListener_WorkerRequestHandler;

      listener.OnLoggerRequest -= _ControlListener_LoggerRequestHandler;

      listener.OnDeviceRequest -= _ControlListener_DeviceRequestHandler;

      listener.OnPortRequest -= _ControlListener_PortRequestHandler;

      listener.OnSettingsRequest -= _ControlListener_SettingsRequestHandler;

      listener.OnSystemPortsRequest -= _ControlListener_SystemPortsRequestHandler;
    }

    /// <summary>
    /// ControlListener => device request 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_DeviceRequestHandler(object sender, ControlListenerEventArgs e)
    {
      var _params = e.Request.Params;

      // When the action is UNKNOWN or the port parameter is empty, e.Response is left as it was
      // and nothing is logged.
      if (e.Request.Action != ControlListenerAction.UNKNOWN && !String.IsNullOrEmpty(_params["port"].ToString()))
      {
        e.Response = new ControlResponse();

        // Port 0 is refused together with unknown ids, so this handler never reaches the worker
        // stored under key 0.
        uint _port = (uint)(long)_params["port"];

        if (_port > 0 && this._workers.ContainsKey(_port))
        {
          // The cast requires that the worker under this key is a PortWorker.
          var _worker = (PortWorker)_workers[_port];

          var _address = (string)_params["address"];

          // Converting through ToString accepts the type as either a JSON number or a numeric
          // string; uint.Parse throws on anything that is not numeric.
          var _deviceType = (DeviceType)uint.Parse(_params["type"].ToString());

          switch (e.Request.Action)
          {
            case ControlListenerAction.DEVICE_READ:

              // The device id is read only for DEVICE_READ; reset and command requests do not need
              // it.
              var _id = (uint)(long)_params["id"];

              this._logger.Info(LOGTAG, string.Format("Received request to read a device [ID: {0}]", _id));

              // push task to port worker

              if (_worker.RequestData(_id, _address, _deviceType))
              {
                // Each action answers 200 when the worker accepts the task and 303 when it
                // refuses; the result of the read itself arrives later as worker data events.
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = "Read request sent.";
              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = "Error sending the read request.";
              }

              break;

            case ControlListenerAction.DEVICE_RESET:

              this._logger.Info(LOGTAG, "Received request to reset a device.");

              // push task to port worker

              if (_worker.ResetDevice(_address, _deviceType))
              {
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = "Reset request sent.";
              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = "Error sending the reset request.";
              }

              break;

            case ControlListenerAction.DEVICE_COMMAND:

              this._logger.Info(LOGTAG, "Received request to send a command to a device.");

              // Only the payload is sent for a command, although address and type were already
              // read above for every action.
              var _command = (string)_params["payload"];

              if (_worker.SendCommand(_command))
              {
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = "Command sent.";
              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = "Error sending the command.";
              }

              break;
          }

        }
        else
        {
          e.Response.code = 303;

          e.Response.success = false;

          e.Response.message = string.Format("Request error, communication worker [ID: {0}] not found.", _port);
        }

        // Both outcomes of the matched action, and the worker-not-found case, log the response
        // message here.
        this._logger.Info(LOGTAG, e.Response.message);
      }
    }

    /// <summary>
    /// ControlListener => handler for Logger / Energy profiles Requests
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_LoggerRequestHandler(object sender, ControlListenerEventArgs e)
    {
      var _params = e.Request.Params;

      if (e.Request.Action != ControlListenerAction.UNKNOWN && !String.IsNullOrEmpty(_params["port"].ToString()))
      {
        e.Response = new ControlResponse();

        uint _port = (uint)(long)_params["port"];

        if (_port > 0 && this._workers.ContainsKey(_port))
        {
          // The cast requires that the worker under this key is a ModbusWorker.
          var _worker = (ModbusWorker)_workers[_port];

          switch (e.Request.Action)
          {
            case ControlListenerAction.LOGGER_START:

              this._logger.Info(LOGTAG, "Received request to start a historic data logger.");

              var _device = (uint)(long)_params["device"];

              var _type = (DeviceType)uint.Parse(_params["type"].ToString());

              var _address = (string)_params["address"];

              var _input = (uint)(long)_params["input"];

              var _interval = (uint)(long)_params["interval"];

              // The interval goes first in the call, although it was the last parameter read
              // above.
              if (_worker.startLogger(_interval, _type, _device, _address, _input))
              {
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = "Historic data logger started.";
              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = "Error starting the historic data logger.";
              }

              break;

            case ControlListenerAction.LOGGER_STOP:

              this._logger.Info(LOGTAG, "Received request to stop a historic data logger.");

              // Stopping a logger needs only the "log" parameter, which identifies the logger to
              // stop.
              uint _log = (uint)(long)_params["log"];

              if (_worker.stopLogger(_log))
              {
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = "Historic data logger stopped.";
              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = "Error stopping the historic data logger.";
              }

              break;
          }

        }
        else
        {
          e.Response.code = 303;

          e.Response.success = false;

          e.Response.message = string.Format("Request error, communication worker [ID: {0}] not found.", _port);
        }

        this._logger.Info(LOGTAG, e.Response.message);
      }
    }

    /// <summary>
    /// ControlListener => Handler for Port Requests
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_PortRequestHandler(object sender, ControlListenerEventArgs e)
    {

      var _params = e.Request.Params;

      // Unlike the device and logger handlers, this one checks no port parameter up front, because
      // each action reads its own parameter.
      if (e.Request.Action != ControlListenerAction.UNKNOWN)
      {
        e.Response = new ControlResponse();

        switch (e.Request.Action)
        {
          case ControlListenerAction.PORT_ADD:

            this._logger.Info(LOGTAG, "Received request to add a new communication port.");

            // A parsed type of UNKNOWN is refused before the port store is touched, because the &&
            // short-circuits.
            var _sPort = CommPorts.ParsePortSettings(_params["port"]);

            // No worker is started here; CommPorts_EventHandler starts one only when the port
            // service raises Insert.
            if (_sPort.Type != PortType.UNKNOWN && this._ports.Insert(_sPort.Id, _sPort))
            {
              e.Response.code = 200;

              e.Response.success = true;

              e.Response.message = string.Format("Added communication port [ID: {0}].", _sPort.Id);
            }
            else
            {
              e.Response.code = 303;

              e.Response.success = false;

              e.Response.message = "Error adding communication port.";
            }
            break;

          case ControlListenerAction.PORT_UPDATE:

            this._logger.Info(LOGTAG, "Received request to update a communication port.");

            var _uPort = CommPorts.ParsePortSettings(_params["port"]);

            // No worker is restarted here; CommPorts_EventHandler restarts one only when the port
            // service raises Update.
            if (_uPort.Type != PortType.UNKNOWN && this._ports.Update(_uPort.Id, _uPort))
            {
              e.Response.code = 200;

              e.Response.success = true;

              e.Response.message = string.Format("Updated communication port [ID: {0}].", _uPort.Id);
            }
            else
            {
              e.Response.code = 303;

              e.Response.success = false;

              e.Response.message = "Error updating communication port.";
            }
            break;

          case ControlListenerAction.PORT_DELETE:

            // Delete takes the port id from "id", while add and update take whole settings from
            // "port".
            var _port = (uint)(long)_params["id"];

            this._logger.Info(LOGTAG, string.Format("Received request to delete communication port [ID: {0}].", _port));

            // Deleting from storage only; the worker stops when the port service raises
            // Delete.
            if (this._ports.Delete(_port))
            {
              e.Response.code = 200;

              e.Response.success = true;

              e.Response.message = string.Format("Deleted communication port [ID: {0}].", _port);
            }
            else
            {
              e.Response.code = 303;

              e.Response.success = false;

              e.Response.message = string.Format("Error deleting communication port [ID: {0}].", _port);
            }
            break;
        }

        this._logger.Info(LOGTAG, e.Response.message);
      }
    }

    /// <summary>
    /// ControlListener => Handler for Service Requests
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_ServiceRequestHandler(object sender, ControlListenerEventArgs e)
    {

      // Actions that match no case leave e.Response unchanged.
      switch (e.Request.Action)
      {
        case ControlListenerAction.SERVICE_START:

          this._logger.Info(LOGTAG, "Received request to start the service.");

          e.Response = new ControlResponse();

          // Start runs only when the service is not running; a second start request is answered
          // with 300 and never calls Start.
          if (!this.IsStarted)
          {
            if (this.Start())
            {
              e.Response.code = 200;

              e.Response.success = true;

              e.Response.message = "Service started.";
            }
            else
            {
              e.Response.code = 302;

              e.Response.success = false;

              e.Response.message = "Could not start the service.";
            }
          }
          else
          {
            // Codes 300, 301 and 302 tell apart already running, not running and a failed start
            // or restart.
            e.Response.code = 300;

            e.Response.success = false;

            e.Response.message = "The service is running already.";
          }

          this._logger.Info(LOGTAG, e.Response.message);

          break;

        case ControlListenerAction.SERVICE_STOP:

          this._logger.Info(LOGTAG, "Received request to stop the service.");

          e.Response = new ControlResponse();

          if (this.IsStarted)
          {
            this.Stop();

            e.Response.code = 200;

            e.Response.success = true;

            e.Response.message = "Service stopped.";

          }
          else
          {
            e.Response.code = 301;

            e.Response.success = false;

            e.Response.message = "The service is not running.";
          }

          this._logger.Info(LOGTAG, e.Response.message);

          break;

        case ControlListenerAction.SERVICE_RESTART:

          this._logger.Info(LOGTAG, "Received request to restart the service.");

          e.Response = new ControlResponse();

          if (this.IsStarted)
          {
            // A restart runs Stop, waits 500 ms on the calling thread, then runs Start; the
            // IsStarted check below decides the answer, so a failed Start gives 302.
            this.Stop();

            Thread.Sleep(500);

            this.Start();
          }
          else
          {
            this.Start();
          }

          if (this.IsStarted)
          {
            e.Response.code = 200;

            e.Response.success = true;

            e.Response.message = "Service restarted.";

          }
          else
          {
            e.Response.code = 302;

            e.Response.success = false;

            e.Response.message = "Could not restart the service.";
          }

          this._logger.Info(LOGTAG, e.Response.message);

          break;

        case ControlListenerAction.SERVICE_STATUS:

          this._logger.Info(LOGTAG, "Received service status request.");

          e.Response = new ControlResponse();

          e.Response.code = 200;

          e.Response.success = true;

          // The status check always answers 200, and the state is carried in the message text.
          e.Response.message = this.IsStarted ? "RUNNING" : "STOPPED";

          this._logger.Info(LOGTAG, string.Format("Service is: {0}", e.Response.message));

          break;
      }
    }

    /// <summary>
    /// ControlListener => Handler for Settings Requests
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_SettingsRequestHandler(object sender, ControlListenerEventArgs e)
    {
      switch (e.Request.Action)
      {
        case ControlListenerAction.SET_SETTINGS:

          this._logger.Info(LOGTAG, "Received request to update the configuration.");

          e.Response = new ControlResponse();

          // Key 0 being present means the service is running with its database worker, because
          // Stop and a failed Start clear the map; while stopped, the answer is 303.
          if (this._workers.ContainsKey(0))
          {
            // Only the tariff is applied to the running database worker. Other values in the
            // reloaded settings reach the workers only when Start builds them again.
            this._appSettings = this._storage.GetSettings(true);

            var _worker = (DatabaseWorker)this._workers[0];

            _worker.Tariff = new Tariff(this._appSettings.tariff);

            e.Response.code = 200;

            e.Response.success = true;

            e.Response.message = "Configuration reloaded.";
          }
          else
          {
            e.Response.code = 303;

            e.Response.success = false;

            e.Response.message = "Request error, could not apply the new configuration to the database worker.";
          }

          this._logger.Info(LOGTAG, e.Response.message);

          break;
      }
    }


    /// <summary>
    /// ControlListener => Handler for System Port Requests
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_SystemPortsRequestHandler(object sender, ControlListenerEventArgs e)
    {

      this._logger.Info(LOGTAG, "Received request to get available serial ports.");

      var _coms = new List<SerialPortItem>();

      // The list comes straight from the system and does not depend on whether the service is
      // running.
      var _ports = CommPorts.GetAvailableSerialPorts();

      if (_coms != null)
      {
        foreach (var _port in _ports)
        {
          // Each port name is used as both the id and the display name.
          _coms.Add(new SerialPortItem(_port, _port));
        }
      }

      e.Response = new ControlResponse();

      e.Response.code = 200;

      e.Response.success = true;

      // The list is serialized into the message text as an object with success, data (entries with
      // id and name) and total.
      e.Response.message = JsonMapper.ToJson(new { success = true, data = _coms, total = _coms.Count });

    }

    /// <summary>
    /// ControlListener => Handler for Worker Requests
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>

    private void _ControlListener_WorkerRequestHandler(object sender, ControlListenerEventArgs e)
    {

      var _params = e.Request.Params;

      // When the action is UNKNOWN or the id is empty, e.Response is left as it was.
      if (e.Request.Action != ControlListenerAction.UNKNOWN && !String.IsNullOrEmpty(_params["id"].ToString()))
      {
        e.Response = new ControlResponse();

        uint _id = (uint)(long)_params["id"];

        // Id 0 is refused, so the worker under key 0 cannot be paused or resumed through this
        // handler.
        if (_id > 0 && this._workers.ContainsKey(_id))
        {
          switch (e.Request.Action)
          {
            case ControlListenerAction.WORKER_PAUSE:

              this._logger.Info(LOGTAG, string.Format("Received request to pause communication worker [ID: {0}].", _id));

              if (this.PauseWorker(_id))
              {
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = string.Format("Communication worker [ID: {0}] paused.", _id);

              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = string.Format("Error pausing communication worker [ID: {0}].", _id);
              }

              break;

            case ControlListenerAction.WORKER_RESUME:

              this._logger.Info(LOGTAG, string.Format("Received request to resume communication worker [ID: {0}].", _id));

              if (this.ResumeWorker(_id))
              {
                e.Response.code = 200;

                e.Response.success = true;

                e.Response.message = string.Format("Communication worker [ID: {0}] resumed.", _id);
              }
              else
              {
                e.Response.code = 303;

                e.Response.success = false;

                e.Response.message = string.Format("Error resuming communication worker [ID: {0}].", _id);
              }

              break;
          }
        }
        else
        {
          e.Response.code = 303;

          e.Response.success = false;

          e.Response.message = string.Format("Request error, communication worker [ID: {0}] not found.", _id);
        }

        // The message of every outcome handled above is logged.
        this._logger.Info(LOGTAG, e.Response.message);
      }
    }

    /// <summary>
    /// ControlListener => Helper class for combo controls
    /// </summary>
    private class SerialPortItem
    {
      /// <summary>
      /// These are public fields so that the JSON mapper writes them as "id" and "name".
      /// </summary>
      public string id;

      public string name;

      public SerialPortItem(string id, string name)
      {
        this.id = id;

        this.name = name;
      }
    }
  }
}
