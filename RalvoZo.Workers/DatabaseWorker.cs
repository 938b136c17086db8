/*
 * Turns raw device readings into database rows in two ways. DatabaseWorker runs a thread that
 * takes save tasks from a file-backed queue and decodes each payload by device type. It writes the
 * reading as JSON to the datalog table, then derives energy and a tariff cost for each child
 * device and writes a history row for each. HistoryLogger keeps one SQLite file per device and
 * input, creating it with a schema that fits the device type, and prepares a single reusable
 * insert command. A timer of its own raises OnLogRequest, and callers answer by passing a payload
 * to LogData.
 */
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;
using RalvoZo.Data;
using RalvoZo.Data.Tables;
using System;
using System.Collections.Generic;
using RalvoZo.Data.Payload;
using LitJson;

namespace RalvoZo.Workers
{
  /// <summary>
  /// Runs doWork on its own thread. doWork creates the queue that AddSaveDataTask and stopWork use,
  /// so both need doWork to have started first.
  /// </summary>
  public class DatabaseWorker : BaseWorker
  {
    private readonly object _listLock = new object();
    /// <summary>
    /// Guards _tariff, which the Tariff property and the worker thread's cost calculation both use.
    /// </summary>
    private readonly object _tariffLock = new object();
    private Database _conn;
    private string _dbConnString;
    private Datalog _dlogTable;
    private HardDevices _hdevTable;
    private History _histTable;
    /// <summary>
    /// Assigned only in doWork. Until then AddSaveDataTask and stopWork reach a null reference.
    /// </summary>
    private SyncQueue<SaveDataTask> _queue;
    private string _queueFilePath;
    private Tariff _tariff;

    public DatabaseWorker(Storage storage, string database)
    {
      // Id is fixed at zero, so the queue file name below is built from it.
      Id = 0;
      Stats = new WorkerStats
      {
        Id = Id,
        Description = Description,
        ErrorCount = 0,
        DataCount = 0,
        State = WorkerState.Created
      };

      // New=False opens an existing database file and does not create one.
      _dbConnString = string.Format("Data Source={0};Version=3;New=False", storage.FilePath(database));
      _conn = new Database(Database.Type.SQLITE, _dbConnString);
      _dlogTable = new Datalog(_conn);
      _hdevTable = new HardDevices(_conn);
      _histTable = new History(_conn);
      // Id 0 formatted with "00000" gives the file name "wkdb-00000.dat".
      _queueFilePath = storage.TasksFilePath(string.Format("wkdb-{0}.dat", Id.ToString("00000")));

      WorkThread = new Thread(doWork);
    }

    public override WorkerType Type
    {
      get { return WorkerType.Database; }
    }

    /// <summary>
    /// The tariff must be set before any task whose device has children. Otherwise the cost step
    /// hits a null reference, and that task is counted as an error.
    /// </summary>
    public Tariff Tariff
    {
      get
      {
        Tariff tariff;
        lock (_tariffLock)
        {
          tariff = _tariff;
        }
        return tariff;
      }
      set
      {
        lock (_tariffLock)
        {
          _tariff = value;
        }
      }
    }

    /// <summary>
    /// Opens the connection and marks the worker Running. It then loops until _stopWork is set,
    /// handling one received task per pass. On exit it closes the connection and serializes the
    /// queue back to the path it was built from.
    /// </summary>
    public override void doWork()
    {
      _stopWork = false;

      uint logId = 0;
      string datalogJsonData = string.Empty;
      double energyi = 0;

      // These are declared outside the loop so that the per-child switch below can read what the
      // first switch deserialized. Both switches test the same DeviceType, so the value read was
      // filled for the current task.
      TriphasicParams triphasicParams = new TriphasicParams();
      MonophasicParams monophasicParams = new MonophasicParams();
      ContaxParams contaxParams = new ContaxParams();
      ContaxDtsParams contaxDtsParams = new ContaxDtsParams();

      // The queue is built from the same file path that it is serialized to on exit.
      _queue = new SyncQueue<SaveDataTask>(_queueFilePath);

      _conn.Open();
      Stats.State = WorkerState.Running;
      OnProcEvent(new WorkerEventArgs(WorkerEventType.Init, Id, System.DateTime.UtcNow));

      while (!_stopWork)
      {
        // A fresh task each pass keeps fields from the last task out of a Receive that returns
        // false.
        SaveDataTask dataTask = new SaveDataTask();

        // An exception while handling a task is counted as a save error, so one bad payload does
        // not end the loop and the worker moves on to the next task.
        try
        {
          // When Receive returns false, nothing is counted and the loop tests the stop flag again.
          if (_queue.Receive(ref dataTask))
          {
            // Notifica que o trabalho foi recebido
            OnDataEvent(new WorkerDataEventArgs(
              WorkerEventType.SaveRequest,
              System.DateTime.UtcNow,
              dataTask.CommPortId,
              dataTask.DeviceId,
              dataTask.Date,
              dataTask.DeviceType,
              dataTask.DeviceAddress,
              false,
              null));

            // A task with an unknown type, a zero device id, an empty address or a zero port is
            // rejected without touching the database. It is reported as a save error.
            if (dataTask.DeviceType != DeviceType.Unknown && dataTask.DeviceId > 0 && !string.IsNullOrEmpty(dataTask.DeviceAddress) && dataTask.CommPortId > 0)
            {
              /*Insere os dados na tabela datalog*/
              datalogJsonData = string.Empty;
              // Device types not listed here leave datalogJsonData empty, and the insert below
              // still runs.
              switch (dataTask.DeviceType)
              {
                case DeviceType.Triphasic:
                case DeviceType.triphasicAnretNoCT:
                case DeviceType.MonophasicSchlumberger:
                case DeviceType.VegasEmpresarial:
                case DeviceType.VegasMedia:
                case DeviceType.VegasUFG:
                  triphasicParams = PayloadSerializer<TriphasicParams>.Deserialize(dataTask.Payload);
                  datalogJsonData = JsonMapper.ToJson(triphasicParams);
                  break;

                case DeviceType.MonophasicGe:
                case DeviceType.MonophasicGeRevC:
                  monophasicParams = PayloadSerializer<MonophasicParams>.Deserialize(dataTask.Payload);
                  datalogJsonData = JsonMapper.ToJson(monophasicParams);
                  break;

                case DeviceType.ContaxDt:
                case DeviceType.ContaxMpdt:
                case DeviceType.ContaxCpdt:
                  contaxParams = PayloadSerializer<ContaxParams>.Deserialize(dataTask.Payload);
                  datalogJsonData = JsonMapper.ToJson(contaxParams);
                  break;

                case DeviceType.ContaxDt50:
                  contaxDtsParams = PayloadSerializer<ContaxDtsParams>.Deserialize(dataTask.Payload);
                  datalogJsonData = JsonMapper.ToJson(contaxDtsParams);
                  break;
              }

              // The returned id is what marks success. Zero sends the task to the error branch,
              // and the history step is skipped.
              logId = _dlogTable.Insert(
                dataTask.Date,
                dataTask.DeviceId,
                dataTask.DeviceAddress,
                (int)dataTask.DeviceType,
                dataTask.CommPortId,
                datalogJsonData);

              // Child rows and their history are handled only after the datalog row exists. A task
              // whose device has no children still counts as saved.
              if (logId > 0)
              {
                DataRowCollection resultdata;
                double cost = 0;
                uint pulses = 0;
                DataRow row;
                string name;
                uint input;
                uint deviceId;
                uint deviceType;
                uint offsetPulse;
                double offsetEnergy;
                uint pulseKW;
                double offsetEnergyi;
                double offsetCost;
                DateTime dateBegin;

                // Obtem os dispositivos filhos
                resultdata = _hdevTable.SelectChildren(dataTask.DeviceId);

                // The rows come from SelectChildren for the task's device. Each row holds one
                // child's input number, pulse and energy offsets, and its last stored energy, cost
                // and date.
                if (resultdata.Count > 0)
                {
                  for (int i = 0; i < resultdata.Count; i++)
                  {
                    cost = 0;
                    pulses = 0;
                    row = resultdata[i];

                    // Each column is read through ToString and then Convert. An empty or
                    // non-numeric value throws, and the catch counts the task as an error even
                    // though its datalog row is already written.
                    name = row["Name"].ToString();
                    input = Convert.ToUInt32(row["Input"].ToString());
                    deviceId = Convert.ToUInt32(row["Id"].ToString());
                    deviceType = Convert.ToUInt32(row["Type"].ToString());
                    offsetPulse = Convert.ToUInt32(row["OffsetCount"].ToString());
                    offsetEnergy = Convert.ToDouble(row["OffsetEnergy"].ToString());
                    pulseKW = Convert.ToUInt32(row["PulseKW"].ToString());
                    // The previous energy is the child's stored Energy. When that is null it falls
                    // back to OffsetEnergy. A null Cost starts at zero, and an empty Date starts
                    // the period at this task's date.
                    offsetEnergyi = row["Energy"].Equals(DBNull.Value) ? offsetEnergy : Convert.ToDouble(row["Energy"].ToString());
                    offsetCost = row["Cost"].Equals(DBNull.Value) ? 0 : Convert.ToDouble(row["Cost"].ToString());
                    dateBegin = !string.IsNullOrEmpty(row["Date"].ToString()) ? Convert.ToDateTime(row["Date"].ToString()) : dataTask.Date;

                    // Triphasic-family and GE monophasic children take the parent's active energy
                    // directly. Contax children derive it from the pulse counter on their input. A
                    // ContaxDt50 child takes the active energy of its own input.
                    switch (dataTask.DeviceType)
                    {
                      case DeviceType.Triphasic:
                      case DeviceType.triphasicAnretNoCT:
                      case DeviceType.MonophasicSchlumberger:
                      case DeviceType.VegasEmpresarial:
                      case DeviceType.VegasMedia:
                      case DeviceType.VegasUFG:
                        energyi = triphasicParams.ActiveEnergy;
                        break;

                      case DeviceType.MonophasicGe:
                      case DeviceType.MonophasicGeRevC:
                        energyi = monophasicParams.ActiveEnergy;
                        break;

                      case DeviceType.ContaxDt:
                      case DeviceType.ContaxMpdt:
                      case DeviceType.ContaxCpdt:
                        // The offset energy is the base that the pulses are added to.
                        energyi = offsetEnergy;

                        // The child's Input column selects its counter in the parent's pulse
                        // array.
                        pulses = contaxParams.Pulses[input];
                        if (pulseKW != 0)
                        {
                          // Pulse counts become energy relative to the child's starting pulse
                          // count. For example, with OffsetEnergy 100, pulses 1500, OffsetCount
                          // 1000 and PulseKW 500, the result is 100 + (1500 - 1000) / 500 = 101.
                          // When PulseKW is zero the child keeps its offset energy. The difference
                          // is signed, so a count below OffsetCount lowers the energy.
                          energyi += ((double)pulses - offsetPulse) / pulseKW;
                        }
                        break;

                      case DeviceType.ContaxDt50:
                        // This replaces monophasicParams with the reading of the child's input, so
                        // the shared variable no longer holds a parent reading.
                        monophasicParams = contaxDtsParams.Inputs[input];
                        energyi = monophasicParams.ActiveEnergy;
                        break;
                    }

                    lock (_tariffLock)
                    {
                      // The cost comes from the task date, the period start, the new energy, the
                      // previous energy and the previous cost. It is read under the lock so a
                      // concurrent Tariff set cannot swap the tariff mid-call.
                      cost = _tariff.getCost(dataTask.Date, dateBegin, energyi, offsetEnergyi, offsetCost);
                    }

                    // One history row is written per child. Pulses stay zero for every type except
                    // the pulse-counting Contax types.
                    _histTable.Insert(dataTask.Date, deviceId, name, dataTask.DeviceAddress, (uint)dataTask.DeviceType, deviceType, input, pulses, offsetPulse, pulseKW, offsetEnergy, energyi, cost);
                  }
                }

                // DataCount rises once per task, however many children were written.
                Stats.DataCount++;

                // Notifica que os dados foram registrados
                OnDataEvent(new WorkerDataEventArgs(
                 WorkerEventType.SaveSuccess,
                 System.DateTime.UtcNow,
                 dataTask.CommPortId,
                 dataTask.DeviceId,
                 dataTask.Date,
                 dataTask.DeviceType,
                 dataTask.DeviceAddress,
                 false,
                 null));
              }
              else
              {
                Stats.ErrorCount++;

                // Notifica o erro na gravção dos dados
                OnDataEvent(new WorkerDataEventArgs(
                  WorkerEventType.SaveError,
                  System.DateTime.UtcNow,
                  dataTask.CommPortId,
                  dataTask.DeviceId,
                  dataTask.Date,
                  dataTask.DeviceType,
                  dataTask.DeviceAddress,
                  false,
                  null));
              }
            }
            else
            {
              Stats.ErrorCount++;
              // Notifica o erro na gravção dos dados
              OnDataEvent(new WorkerDataEventArgs(
                WorkerEventType.SaveError,
                System.DateTime.UtcNow,
                dataTask.CommPortId,
                dataTask.DeviceId,
                dataTask.Date,
                dataTask.DeviceType,
                dataTask.DeviceAddress,
                false,
                null));
            }
          }
        }
        catch (Exception)
        {
          // No SaveError event is raised here. Only the error count changes.
          Stats.ErrorCount++;
        }
      }

      // The connection closes before the queue is written out. Tasks still waiting are kept in the
      // queue file rather than lost.
      _conn.Close();
      _queue.Serialize(_queueFilePath);

      Stats.State = WorkerState.Stopped;
      OnProcEvent(new WorkerEventArgs(WorkerEventType.Stop, Id, System.DateTime.UtcNow));
    }

    /// <summary>
    /// Release is called after base.stopWork, so the stop is already requested when the queue is
    /// released.
    /// </summary>
    public override void stopWork()
    {
      base.stopWork();
      _queue.Release();
    }

    /// <summary>
    /// Copies the fields doWork needs into a new SaveDataTask and hands it to the queue. The worker
    /// thread does the decoding and writing later.
    /// </summary>
    public void AddSaveDataTask(WorkerTask source)
    {
      SaveDataTask task = new SaveDataTask();

      task.Date = source.Date;
      task.CommPortId = source.CommPortId;
      task.DeviceId = source.DeviceId;
      task.DeviceType = source.DeviceType;
      task.DeviceAddress = source.DeviceAddress;
      task.Payload = source.Payload;

      _queue.Send(task);
    }
  }

  /// <summary>
  /// Owns one SQLite file per device and input. Start opens or creates it and prepares the insert,
  /// and the ticker then raises OnLogRequest. Stop closes the connection and disposes the command.
  /// LogData inserts one row per call.
  /// </summary>
  internal class HistoryLogger
  {
    /// <summary>
    /// Schema for devices without per-phase data: an auto-increment Id, a text Date and nine
    /// measured totals.
    /// </summary>
    private static string[] _dbFields = new[] 
      {
        "Id INTEGER PRIMARY KEY AUTOINCREMENT",
        "Date TEXT NOT NULL",
        "Voltage FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "Current FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ActivePower FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ReactivePower FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ApparentPower FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "PowerFactor FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "Frequency FLOAT(4,1) NOT NULL DEFAULT 0.0",
        "ActiveEnergy FLOAT(8,1) NOT NULL DEFAULT 0.0",
        "ReactiveEnergy FLOAT(8,1) NOT NULL DEFAULT 0.0"
      };

    /// <summary>
    /// These are the same first eleven columns, followed by seven columns for each of phases 1 to
    /// 3. That gives 32 columns, 31 of them written by the insert.
    /// </summary>
    private static string[] _dbFieldsPhases = new[] 
      {
        "Id INTEGER PRIMARY KEY AUTOINCREMENT",
        "Date TEXT NOT NULL",
        "Voltage FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "Current FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ActivePower FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ReactivePower FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ApparentPower FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "PowerFactor FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "Frequency FLOAT(4,1) NOT NULL DEFAULT 0.0",
        "ActiveEnergy FLOAT(8,1) NOT NULL DEFAULT 0.0",
        "ReactiveEnergy FLOAT(8,1) NOT NULL DEFAULT 0.0",
        "Voltage1 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "Current1 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ActivePower1 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ReactivePower1 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ApparentPower1 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "PowerFactor1 FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "PhaseShift1 FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "Voltage2 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "Current2 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ActivePower2 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ReactivePower2 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ApparentPower2 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "PowerFactor2 FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "PhaseShift2 FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "Voltage3 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "Current3 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ActivePower3 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ReactivePower3 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "ApparentPower3 FLOAT(8,2) NOT NULL DEFAULT 0.0",
        "PowerFactor3 FLOAT(4,3) NOT NULL DEFAULT 0.0",
        "PhaseShift3 FLOAT(4,3) NOT NULL DEFAULT 0.0"
      };

    /// <summary>
    /// The ten placeholders match every column after Id, in order. The appended SELECT makes
    /// ExecuteScalar return the new row id.
    /// </summary>
    private static string _dbInsert = "INSERT INTO History (Date,Voltage,Current,ActivePower,ReactivePower,ApparentPower,PowerFactor,Frequency,ActiveEnergy,ReactiveEnergy) " +
                                      "VALUES (?,?,?,?,?,?,?,?,?,?); SELECT last_insert_rowid();";

    /// <summary>
    /// There are 31 placeholders: Date, nine totals and three groups of seven per-phase values. The
    /// order must match the parameter indexes set in the triphasic _Insert.
    /// </summary>
    private static string _dbInsertPhases = "INSERT INTO History (Date,Voltage,Current,ActivePower,ReactivePower,ApparentPower,PowerFactor,Frequency,ActiveEnergy,ReactiveEnergy," +
                                            "Voltage1,Current1,ActivePower1,ReactivePower1,ApparentPower1,PowerFactor1,PhaseShift1," +
                                            "Voltage2,Current2,ActivePower2,ReactivePower2,ApparentPower2,PowerFactor2,PhaseShift2," +
                                            "Voltage3,Current3,ActivePower3,ReactivePower3,ApparentPower3,PowerFactor3,PhaseShift3) " +
                                            "VALUES (?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?); SELECT last_insert_rowid();";

    private HistoryLoggerParams _params;
    private Database _conn;
    private Database.Type _dbType;
    private DbCommand _insert;
    /// <summary>
    /// Cleared by Start, so only the first Start can reopen an existing file. Each later Start
    /// creates a new one.
    /// </summary>
    private bool _useLastDatabase;
    private TickTimer _ticker;
    private Storage _storage;
    private bool _isRunning;

    public event HistoryLogEventHandler OnLogRequest;

    public uint Id
    {
      get { return _params.Id; }
    }

    public HistoryLoggerParams Params
    {
      get { return _params; }
    }

    private string _databaseFile = string.Empty;

    /// <summary>
    /// The ticker is created stopped with the configured interval. It is started only by Start.
    /// </summary>
    public HistoryLogger(HistoryLoggerParams logParams, Storage storage, Database.Type dbType, bool useLastDatabase)
    {
      _params = logParams;
      _storage = storage;
      _dbType = dbType;
      _useLastDatabase = useLastDatabase;

      _ticker = new TickTimer(_params.Interval, false);
      _ticker.OnTick += _TimerTick;
    }

    /// <summary>
    /// When a start is wanted and the logger is not yet running, Start picks or creates a database
    /// file and opens a lasting connection to it. It then prepares the insert and starts the
    /// ticker. It returns true whether or not it did anything.
    /// </summary>
    public bool Start()
    {
      string dbconnStr = string.Empty;

      if (!Equals(_ticker, null) && !_isRunning)
      {
        if (_useLastDatabase)
        {
          _databaseFile = string.Empty;
          // Matches files by the zero-padded device id and input. For example, DeviceId 42 and
          // Input 1 give the prefix "00000000042-01-".
          string[] list = Directory.GetFiles(_storage.DatalogPath, string.Format("{0}-{1}-*", _params.DeviceId.ToString("00000000000"), _params.Input.ToString("00")));
          if (list.Length > 0)
          {
            // The names differ only in their yyyyMMdd-HHmmss suffix, so sorting them as text puts
            // the newest file last.
            Array.Sort(list);
            _databaseFile = list[list.Length-1];
          }
        }

        if (!_useLastDatabase || string.IsNullOrEmpty(_databaseFile))
        {
          // The name uses local time to the second. New=True in the connection string creates the
          // file so the table can be added.
          _databaseFile = _storage.DatalogFilePath(string.Format("{0}-{1}-{2:yyyyMMdd-HHmmss}", _params.DeviceId.ToString("00000000000"), _params.Input.ToString("00"), System.DateTime.Now));
          dbconnStr = string.Format("Data Source={0};Version=3;New=True", _databaseFile);

          Database conn = new Database(_dbType, dbconnStr);
          conn.Open();

          // The table layout follows the same device-type split as _PrepareInsert, so the column
          // count and the parameter count agree.
          switch (_params.DeviceType)
          {
            case DeviceType.Triphasic:
            case DeviceType.triphasicAnretNoCT:
            case DeviceType.MonophasicSchlumberger:
            case DeviceType.VegasEmpresarial:
            case DeviceType.VegasMedia:
            case DeviceType.VegasUFG:
              conn.createTable("History", _dbFieldsPhases, false);
              break;

            default:
              conn.createTable("History", _dbFields, false);
              break;
          }
          // This first connection exists only to create the schema. The file is reopened below
          // with New=False.
          conn.Close();
          GC.Collect();
        }

        _useLastDatabase = false;

        _conn = new Database(_dbType, string.Format("Data Source={0};Version=3;New=False", _databaseFile));
        _conn.Open();
        // This runs after _conn is opened because it builds the command from _conn.
        _PrepareInsert();
        _ticker.Start(5000);
        _isRunning = true;
      }
      return true;
    }

    /// <summary>
    /// Stops the ticker, closes the connection and drops the prepared command, but only while
    /// running. A later Start then has to rebuild the command.
    /// </summary>
    public bool Stop()
    {
      if (!Equals(_ticker, null) && _isRunning)
      {
        _ticker.Stop();
        _databaseFile = string.Empty;
        _conn.Close();
        _insert.Dispose();
        _conn = null;
        // Nulling _insert lets _PrepareInsert build a new command on the next Start.
        _insert = null;
        GC.Collect();
      }
      _isRunning = false;
      return true;
    }

    /// <summary>
    /// Decodes the payload by the logger's device type and writes one row stamped with local time.
    /// Any failure is swallowed, so nothing is written and no error reaches the caller. Types not
    /// listed here write nothing.
    /// </summary>
    public void LogData(byte[] payload)
    {
      try
      {
        TriphasicParams tsData = new TriphasicParams();
        MonophasicParams msData = new MonophasicParams();
        ContaxDtsParams contaxDtsParams = new ContaxDtsParams();
                
        switch (_params.DeviceType)
        {
          case DeviceType.Triphasic:
          case DeviceType.triphasicAnretNoCT:
          case DeviceType.MonophasicSchlumberger:
          case DeviceType.VegasEmpresarial:
          case DeviceType.VegasMedia:
          case DeviceType.VegasUFG:
            tsData = PayloadSerializer<TriphasicParams>.Deserialize(payload);
            _Insert(System.DateTime.Now, tsData);
            break;

          case DeviceType.MonophasicGe:
          case DeviceType.MonophasicGeRevC:
            msData = PayloadSerializer<MonophasicParams>.Deserialize(payload);
            _Insert(System.DateTime.Now, msData);
            break;

          case DeviceType.ContaxDt50:
            contaxDtsParams = PayloadSerializer<ContaxDtsParams>.Deserialize(payload);
            // A ContaxDt50 payload holds one monophasic reading per input. The logger's own Input
            // picks which one is stored.
            _Insert(System.DateTime.Now, contaxDtsParams.Inputs[_params.Input]);
            break;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Builds the command only once per connection. The SQL and the parameter count, 31 or 10,
    /// follow the device type. The command is prepared for reuse on every insert.
    /// </summary>
    private void _PrepareInsert()
    {
      if (Equals(_insert, null))
      {
        _insert = _conn.getCommand();

        if (_insert != null)
        {
          DbParameter[] parameters = null;

          switch(_params.DeviceType)
          {
            case DeviceType.Triphasic:
            case DeviceType.triphasicAnretNoCT:
            case DeviceType.MonophasicSchlumberger:
            case DeviceType.VegasEmpresarial:
            case DeviceType.VegasMedia:
            case DeviceType.VegasUFG:
              _insert.CommandText = _dbInsertPhases;
              parameters = new DbParameter[31];
              break;

            default:
              _insert.CommandText = _dbInsert;
              parameters = new DbParameter[10];
              break;
          }

          for (int i = 0; i < parameters.Length; i++)
          {
            parameters[i] = _insert.CreateParameter();
          }
          _insert.Parameters.AddRange(parameters);
          _insert.Prepare();
        }
      }
    }

    /// <summary>
    /// Fills all 31 parameters. Index 0 is the date, 1 to 9 are the totals, and each phase takes
    /// seven more in order. It returns the new row id, or 0 when no command was prepared.
    /// </summary>
    private uint _Insert(System.DateTime date, TriphasicParams data)
    {
      uint id = 0;

      if (_insert != null)
      {
        // Reopens a connection found closed before it executes.
        if (_conn.isClosed)
        {
          _conn.Open();
        }

        _insert.Parameters[0].Value = date.ToString("yyyy-MM-dd HH:mm:ss");
        // Grandezas Trifásicas Totais
        _insert.Parameters[1].Value = data.Voltage;
        _insert.Parameters[2].Value = data.Current;
        _insert.Parameters[3].Value = data.ActivePower;
        _insert.Parameters[4].Value = data.ReactivePower;
        _insert.Parameters[5].Value = data.ApparentPower;
        _insert.Parameters[6].Value = data.PowerFactor;
        _insert.Parameters[7].Value = data.Frequency;
        _insert.Parameters[8].Value = data.ActiveEnergy;
        _insert.Parameters[9].Value = data.ReactiveEnergy;
        // Grandezas para a fase R
        _insert.Parameters[10].Value = data.Phases[0].Voltage;
        _insert.Parameters[11].Value = data.Phases[0].Current;
        _insert.Parameters[12].Value = data.Phases[0].ActivePower;
        _insert.Parameters[13].Value = data.Phases[0].ReactivePower;
        _insert.Parameters[14].Value = data.Phases[0].ApparentPower;
        _insert.Parameters[15].Value = data.Phases[0].PowerFactor;
        _insert.Parameters[16].Value = data.Phases[0].PhaseShift;
        // Grandezas para a fase S
        _insert.Parameters[17].Value = data.Phases[1].Voltage;
        _insert.Parameters[18].Value = data.Phases[1].Current;
        _insert.Parameters[19].Value = data.Phases[1].ActivePower;
        _insert.Parameters[20].Value = data.Phases[1].ReactivePower;
        _insert.Parameters[21].Value = data.Phases[1].ApparentPower;
        _insert.Parameters[22].Value = data.Phases[1].PowerFactor;
        _insert.Parameters[23].Value = data.Phases[1].PhaseShift;
        // Grandezas para a fase T
        _insert.Parameters[24].Value = data.Phases[2].Voltage;
        _insert.Parameters[25].Value = data.Phases[2].Current;
        _insert.Parameters[26].Value = data.Phases[2].ActivePower;
        _insert.Parameters[27].Value = data.Phases[2].ReactivePower;
        _insert.Parameters[28].Value = data.Phases[2].ApparentPower;
        _insert.Parameters[29].Value = data.Phases[2].PowerFactor;
        _insert.Parameters[30].Value = data.Phases[2].PhaseShift;

        id = Convert.ToUInt32(_insert.ExecuteScalar());
      }
      return id;
    }

    /// <summary>
    /// Fills only the first ten parameters, which matches the 10-parameter command prepared for
    /// non-triphasic types.
    /// </summary>
    private uint _Insert(System.DateTime date, MonophasicParams data)
    {
      uint id = 0;

      if (_insert != null)
      {
        if (_conn.isClosed)
        {
          _conn.Open();
        }

        _insert.Parameters[0].Value = date.ToString("yyyy-MM-dd HH:mm:ss");
        // Grandezas Totais
        _insert.Parameters[1].Value = data.Voltage;
        _insert.Parameters[2].Value = data.Current;
        _insert.Parameters[3].Value = data.ActivePower;
        _insert.Parameters[4].Value = data.ReactivePower;
        _insert.Parameters[5].Value = data.ApparentPower;
        _insert.Parameters[6].Value = data.PowerFactor;
        _insert.Parameters[7].Value = data.Frequency;
        _insert.Parameters[8].Value = data.ActiveEnergy;
        _insert.Parameters[9].Value = data.ReactiveEnergy;

        id = Convert.ToUInt32(_insert.ExecuteScalar());
      }
      return id;
    }

    #region Métodos de eventos

    private void _TimerTick(object sender, TickEventArgs e)
    {
      // Copying the handler first means an unsubscribe between the null check and the call cannot
      // leave a null delegate to invoke.
      HistoryLogEventHandler handler = OnLogRequest;
      if (handler != null) 
        handler(this, e);
    }
    #endregion

    #region Destrutor

    /// <summary>
    /// Runs Stop and then detaches from the ticker, so the ticker no longer refers back to this
    /// logger.
    /// </summary>
    ~HistoryLogger()
    {
      Stop();
      _ticker.OnTick -= _TimerTick;
      _ticker = null;
    }
    #endregion

    /// <summary>
    /// Signature for OnLogRequest. The ticker's event arguments are passed through unchanged.
    /// </summary>
    public delegate void HistoryLogEventHandler(object sender, TickEventArgs e);
  }
}
