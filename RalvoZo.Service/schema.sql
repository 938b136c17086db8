-- RalvoZo database: the tables that the service reads and writes.
CREATE TABLE CommPorts (
    Id INTEGER PRIMARY KEY,
    PortName TEXT NOT NULL DEFAULT '',
    Description TEXT NOT NULL DEFAULT '',
    Type INTEGER NOT NULL DEFAULT 0,
    Baudrate INTEGER,
    Bits TEXT NOT NULL DEFAULT '',
    Host TEXT NOT NULL DEFAULT ''
);

-- A meter polled on a port has no parent; its child meters hang from it by ParentId.
CREATE TABLE HardDevices (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL DEFAULT '',
    Type INTEGER NOT NULL DEFAULT 0,
    Address TEXT NOT NULL DEFAULT '',
    CommPortId INTEGER REFERENCES CommPorts(Id),
    ParentId INTEGER REFERENCES HardDevices(Id),
    Input INTEGER NOT NULL DEFAULT 0,
    OffsetCount INTEGER NOT NULL DEFAULT 0,
    OffsetEnergy REAL NOT NULL DEFAULT 0,
    PulseKW INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Datalog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Date TEXT NOT NULL,
    DeviceId INTEGER,
    Address TEXT,
    Type INTEGER,
    Payload TEXT,
    CommPortId INTEGER
);

CREATE TABLE CommandsDatalog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Date TEXT NOT NULL,
    DeviceType INTEGER,
    CommPortId INTEGER,
    Address TEXT,
    Payload TEXT
);

-- History.Date may not be NOT NULL: HardDevices joins a child's last row, NULL while it has none.
CREATE TABLE History (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Date TEXT,
    DeviceId INTEGER,
    DeviceName TEXT,
    Address TEXT,
    Type INTEGER,
    LogicType INTEGER,
    Input INTEGER,
    PulseCount INTEGER,
    OffsetCount INTEGER,
    PulseKW INTEGER,
    OffsetEnergy REAL,
    Energy REAL,
    Cost REAL
);

CREATE TABLE HistoryLogs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Date TEXT NOT NULL,
    DeviceId INTEGER,
    CommPortId INTEGER,
    Address TEXT,
    Type INTEGER,
    Input INTEGER,
    Interval INTEGER,
    Status INTEGER
);
