-- Sample data: one Modbus TCP port at the stand-in meter on this machine, one meter on it
-- (triphasicAnret, slave 1) and one child meter that takes its energy.
INSERT INTO CommPorts (Id, PortName, Description, Type, Baudrate, Bits, Host) VALUES (1, '5020', 'Sample TCP meter', 3, NULL, '', '127.0.0.1');
INSERT INTO HardDevices (Id, Name, Type, Address, CommPortId, ParentId) VALUES (1, 'Sample meter', 1, '1', 1, NULL);
INSERT INTO HardDevices (Id, Name, Type, Address, CommPortId, ParentId, Input) VALUES (2, 'Sample load', 1, '1', NULL, 1, 0);
