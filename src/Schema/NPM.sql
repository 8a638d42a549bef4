-- The product's database schema: the tables, view and procedure that the business layer's SQL
-- reads and writes, with the seed rows it needs (custom poller parsers, time units).
-- Batches are separated by GO.

CREATE TABLE TimeUnits (
    ID int PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    Seconds int NOT NULL
)
GO

CREATE TABLE CustomPollerParsers (
    CustomPollerParserID int PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    Caption nvarchar(100),
    Description nvarchar(1000),
    SupportsRate bit NOT NULL DEFAULT (0),
    SupportsCounter bit NOT NULL DEFAULT (0),
    SupportsStatus bit NOT NULL DEFAULT (0),
    AvailableForPublic bit NOT NULL DEFAULT (1)
)
GO

CREATE TABLE CustomPollers (
    CustomPollerID uniqueidentifier PRIMARY KEY,
    UniqueName nvarchar(255) NOT NULL,
    Description nvarchar(1000),
    OID nvarchar(1000),
    MIB nvarchar(255),
    SNMPGetType nvarchar(50),
    NetObjectPrefix nvarchar(10),
    GroupName nvarchar(255),
    PollerType nvarchar(1),
    CustomPollerParserID int,
    Format nvarchar(50),
    Enabled bit NOT NULL DEFAULT (1),
    IncludeHistoricStatistics bit NOT NULL DEFAULT (0),
    Unit nvarchar(50),
    TimeUnitID int,
    TimeUnitQuantity int,
    DefaultDisplayTimeUnitID int,
    LastChange datetime,
    Formula nvarchar(1000),
    LabelType nvarchar(50),
    LabelDetail nvarchar(255),
    ColumnNumber int,
    PollInterval int
)
GO

CREATE TABLE CustomPollerEnums (
    CustomPollerID uniqueidentifier NOT NULL,
    RawValue nvarchar(255) NOT NULL,
    TextValue nvarchar(255)
)
GO

CREATE TABLE DeletedCustomPollers (
    CustomPollerID uniqueidentifier NOT NULL
)
GO

CREATE TABLE CustomPollerAssignment (
    CustomPollerAssignmentID uniqueidentifier PRIMARY KEY,
    AssignmentName nvarchar(255),
    CustomPollerID uniqueidentifier NOT NULL,
    NodeID int NOT NULL,
    InterfaceID int NOT NULL DEFAULT (0)
)
GO

CREATE TABLE CustomPollerStatus (
    CustomPollerAssignmentID uniqueidentifier NOT NULL,
    RowID nvarchar(255) NOT NULL DEFAULT (''),
    [DateTime] datetime,
    Rate real,
    Total real,
    RawStatus real,
    [Status] nvarchar(1000)
)
GO

CREATE TABLE CustomPollerStatistics_Detail (
    CustomPollerAssignmentID uniqueidentifier NOT NULL,
    RowID nvarchar(255) NOT NULL DEFAULT (''),
    Archive tinyint NOT NULL DEFAULT (0),
    [DateTime] datetime NOT NULL,
    MinRate real,
    AvgRate real,
    MaxRate real,
    Total real,
    RawStatus real,
    [Status_N] nvarchar(1000),
    [Status] AS ([Status_N])
)
GO

CREATE VIEW CustomPollerStatistics AS
SELECT CustomPollerAssignmentID, RowID, Archive, [DateTime], MinRate, AvgRate, MaxRate, Total, RawStatus, [Status]
FROM CustomPollerStatistics_Detail
GO

CREATE TABLE CustomPollerLabels (
    CustomPollerAssignmentID uniqueidentifier NOT NULL,
    RowID nvarchar(255) NOT NULL,
    Label nvarchar(1000)
)
GO

CREATE TABLE NodeCustomPollerJobs (
    NodeID int NOT NULL,
    PollInterval int NOT NULL,
    JobID uniqueidentifier NOT NULL
)
GO

CREATE TABLE InterfaceCustomPollerJobs (
    InterfaceID int NOT NULL,
    PollInterval int NOT NULL,
    JobID uniqueidentifier NOT NULL
)
GO

CREATE TABLE Interfaces (
    InterfaceID int IDENTITY(1,1) PRIMARY KEY,
    NodeID int NOT NULL,
    InterfaceIndex int,
    InterfaceName nvarchar(255),
    Caption nvarchar(255),
    InterfaceType int,
    InterfaceSubType int NOT NULL DEFAULT (0),
    InterfaceTypeName nvarchar(255),
    InterfaceAlias nvarchar(255),
    PhysicalAddress nvarchar(50),
    InterfaceSpeed float,
    InterfaceMTU int,
    AdminStatus int,
    OperStatus int,
    Status int NOT NULL DEFAULT (0),
    StatusLED nvarchar(50),
    InterfaceIcon nvarchar(50),
    UnManaged bit NOT NULL DEFAULT (0),
    PollInterval int,
    StatCollection int
)
GO

CREATE TABLE InterfaceTraffic_Detail (
    InterfaceID int NOT NULL,
    NodeID int,
    [DateTime] datetime NOT NULL,
    In_Averagebps real,
    Out_Averagebps real,
    In_TotalBytes real,
    Out_TotalBytes real,
    In_TotalPkts real,
    Out_TotalPkts real
)
GO

CREATE TABLE InterfaceErrors_Detail (
    InterfaceID int NOT NULL,
    NodeID int,
    [DateTime] datetime NOT NULL,
    In_Discards real,
    Out_Discards real,
    In_Errors real,
    Out_Errors real
)
GO

CREATE TABLE NPM_Pollers (
    NodeID int NOT NULL,
    Technology nvarchar(50) NOT NULL,
    JobID uniqueidentifier,
    Created datetime,
    LastPoll datetime,
    State int
)
GO

CREATE TABLE NPM_NODES (
    ID int IDENTITY(1,1) PRIMARY KEY,
    OrionNodeID int NOT NULL,
    RowStatus int NOT NULL DEFAULT (0)
)
GO

CREATE TABLE NPM_NV_EW_ENTITY (
    RecordID bigint IDENTITY(1,1) PRIMARY KEY,
    NPMNodeID int NOT NULL,
    InterfaceIndex int,
    EnergyWiseCurrentLevel int
)
GO

CREATE TABLE NPM_UCSManagers (
    NodeID int PRIMARY KEY,
    Port int,
    CredentialID int,
    Name nvarchar(2048),
    SystemUpTime nvarchar(20),
    Mode nvarchar(100),
    UseSSL bit NOT NULL DEFAULT (0)
)
GO

CREATE TABLE NPM_UCSFabrics (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    HostNodeID int NOT NULL,
    NodeID int,
    DistinguishedName nvarchar(2046),
    Name nvarchar(255),
    Model nvarchar(255),
    Status nvarchar(50),
    IPAddress nvarchar(50)
)
GO

CREATE TABLE NPM_UCSChassis (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ParentID bigint NOT NULL,
    DistinguishedName nvarchar(2046),
    Name nvarchar(255),
    Model nvarchar(255),
    Status nvarchar(50)
)
GO

CREATE TABLE NPM_UCSBlades (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ParentID bigint NOT NULL,
    NodeID int,
    DistinguishedName nvarchar(2046),
    Name nvarchar(255),
    Model nvarchar(255),
    Status nvarchar(50),
    IPAddress nvarchar(50)
)
GO

CREATE TABLE NPM_UCSFans (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ParentID bigint NOT NULL,
    ParentType int,
    DistinguishedName nvarchar(2046),
    Name nvarchar(255),
    Model nvarchar(255),
    Module int,
    Status nvarchar(50),
    Power nvarchar(50)
)
GO

CREATE TABLE NPM_UCSPsus (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    ParentID bigint NOT NULL,
    ParentType int,
    DistinguishedName nvarchar(2046),
    Name nvarchar(255),
    Model nvarchar(255),
    Status nvarchar(50),
    Power nvarchar(50)
)
GO

CREATE TABLE NPM_UCSEvents (
    EventID bigint IDENTITY(1,1) PRIMARY KEY,
    HostNodeID int NOT NULL,
    DistinguishedName nvarchar(2046),
    RelatedDn nvarchar(2046),
    Name nvarchar(255),
    Description nvarchar(2048),
    Created datetime,
    Severity nvarchar(50)
)
GO

CREATE TABLE NPM_FCUnits (
    ID bigint IDENTITY(1,1) PRIMARY KEY,
    NodeID int NOT NULL,
    ConnUnitID nvarchar(100),
    Type int,
    Product nvarchar(255),
    Name nvarchar(255),
    SerialNumber nvarchar(255),
    Ports int,
    State int,
    Status int
)
GO

CREATE TABLE NPM_FCPorts (
    UnitID bigint NOT NULL,
    [Index] int NOT NULL,
    WWN nvarchar(50),
    Type int,
    PhysicalNumber int,
    HWState int,
    VsanID int
)
GO

CREATE TABLE NPM_FCSensors (
    UnitID bigint NOT NULL,
    [Index] int NOT NULL,
    Name nvarchar(255),
    Type int,
    Characteristic int,
    Message nvarchar(1000),
    Status int
)
GO

CREATE TABLE NPM_FCRevisions (
    UnitID bigint NOT NULL,
    [Index] int NOT NULL,
    RevisionID nvarchar(255),
    RevisionDescription nvarchar(1000)
)
GO

CREATE TABLE NPM_VSANs (
    ID int PRIMARY KEY,
    Name nvarchar(255),
    MediaType int,
    AdminState int,
    LoadBalancingType int,
    OperationalState int,
    InteroperabilityValue int
)
GO

CREATE TABLE NPM_VSANs_Traffic_Detail (
    ID int NOT NULL,
    [DateTime] datetime NOT NULL,
    In_Averagebps float,
    Out_Averagebps float,
    In_TotalBytes float,
    Out_TotalBytes float,
    In_TotalPkts float,
    Out_TotalPkts float
)
GO

CREATE TABLE NPM_VSANs_Errors_Detail (
    ID int NOT NULL,
    [DateTime] datetime NOT NULL,
    In_Discards float,
    Out_Discards float,
    In_Errors float,
    Out_Errors float
)
GO

-- Removes fibre-channel units whose node is no longer in Nodes, and every port, sensor and
-- revision that no longer belongs to a unit of an existing node.
CREATE PROCEDURE NPM_FC_DeleteOrphans
AS
BEGIN
    DELETE FROM NPM_FCPorts WHERE UnitID NOT IN (SELECT u.ID FROM NPM_FCUnits u INNER JOIN Nodes n ON n.NodeID = u.NodeID)
    DELETE FROM NPM_FCSensors WHERE UnitID NOT IN (SELECT u.ID FROM NPM_FCUnits u INNER JOIN Nodes n ON n.NodeID = u.NodeID)
    DELETE FROM NPM_FCRevisions WHERE UnitID NOT IN (SELECT u.ID FROM NPM_FCUnits u INNER JOIN Nodes n ON n.NodeID = u.NodeID)
    DELETE FROM NPM_FCUnits WHERE NodeID NOT IN (SELECT NodeID FROM Nodes)
END
GO

INSERT INTO TimeUnits (ID, Name, Seconds) VALUES (1, N'Second', 1), (2, N'Minute', 60), (3, N'Hour', 3600), (4, N'Day', 86400)
GO

INSERT INTO CustomPollerParsers (CustomPollerParserID, Name, Caption, Description, SupportsRate, SupportsCounter, SupportsStatus, AvailableForPublic) VALUES
    (1, N'none', N'None', N'The raw value as it was polled', 0, 0, 1, 1),
    (2, N'text', N'Text', N'The value as text', 0, 0, 1, 1),
    (3, N'enumeration', N'Enumeration', N'The text mapped to the raw value', 0, 0, 1, 1),
    (4, N'mac_address', N'MAC Address', N'A physical address', 0, 0, 1, 1),
    (5, N'ip_address', N'IP Address', N'An IPv4 address', 0, 0, 1, 1),
    (6, N'ipv6_address', N'IPv6 Address', N'An IPv6 address', 0, 0, 1, 1),
    (7, N'counter', N'Counter', N'The change of a counter per time unit', 1, 1, 0, 1),
    (8, N'gauge', N'Gauge', N'A value that rises and falls', 1, 0, 0, 1),
    (9, N'wirelessrate', N'Wireless Rate', N'A wireless data rate', 1, 0, 0, 1),
    (10, N'wirelessrateset', N'Wireless Rate Set', N'A set of wireless data rates', 1, 0, 0, 1),
    (11, N'true_false', N'True/False', N'1 is true, 2 is false', 0, 0, 1, 1),
    (12, N'false_true', N'False/True', N'1 is false, 2 is true', 0, 0, 1, 1),
    (13, N'clean_mac', N'Clean MAC', N'A physical address without separators', 0, 0, 1, 1),
    (14, N'time_ticks', N'Time Ticks', N'A duration in hundredths of a second', 0, 0, 1, 1),
    (15, N'high_bw', N'High Bandwidth', N'A bandwidth in millions of bits per second', 1, 0, 1, 1),
    (16, N'admin_status', N'Admin Status', N'An interface administrative status', 0, 0, 1, 1),
    (17, N'oper_status', N'Operational Status', N'An interface operational status', 0, 0, 1, 1),
    (18, N'bytevalue', N'Byte Value', N'A value in bytes (not implemented)', 0, 0, 0, 0),
    (19, N'rate', N'Rate', N'A rate (not implemented)', 0, 0, 0, 0)
GO
