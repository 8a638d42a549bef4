-- Stand-in for the platform's own database tables (nodes, engines, events, pollers, settings,
-- credential store, web resources, alerts, limitations) that the product's SQL reads and writes.
-- Run by the SQL Server stand-in when it creates a new database file; the engine row of this
-- machine is added from code afterwards, since a script cannot know the machine's name.

CREATE TABLE Nodes (
    NodeID int IDENTITY(1,1) PRIMARY KEY,
    Caption nvarchar(255),
    IP_Address nvarchar(50),
    UnManaged bit NOT NULL DEFAULT (0),
    EngineID int,
    Community nvarchar(255),
    SNMPVersion int,
    AgentPort int,
    SNMPV3Username nvarchar(50),
    SNMPV3Context nvarchar(50),
    SNMPV3AuthKey nvarchar(255),
    SNMPV3PrivKey nvarchar(255),
    SNMPV3AuthMethod nvarchar(10),
    SNMPV3PrivMethod nvarchar(10),
    StatCollection int,
    PollInterval int,
    Status int NOT NULL DEFAULT (0),
    GroupStatus nvarchar(50),
    ChildStatus int NOT NULL DEFAULT (0),
    MachineType nvarchar(255),
    Vendor nvarchar(255),
    VendorIcon nvarchar(50),
    SysObjectID nvarchar(255),
    EntityType nvarchar(100),
    ObjectSubType nvarchar(50)
)
GO

CREATE TABLE Volumes (
    VolumeID int IDENTITY(1,1) PRIMARY KEY,
    NodeID int NOT NULL,
    Caption nvarchar(255)
)
GO

CREATE TABLE Engines (
    EngineID int PRIMARY KEY,
    ServerName nvarchar(255) NOT NULL,
    IP nvarchar(50),
    ServerType nvarchar(50)
)
GO

CREATE TABLE EventTypes (
    EventType int PRIMARY KEY,
    Name nvarchar(100),
    BackColor int,
    Icon nvarchar(50)
)
GO

CREATE TABLE Events (
    EventID int IDENTITY(1,1) PRIMARY KEY,
    EventTime datetime NOT NULL,
    NetworkNode int,
    NetObjectID int,
    NetObjectID2 int,
    NetObjectType nvarchar(10),
    EventType int,
    Message nvarchar(1000),
    Acknowledged bit NOT NULL DEFAULT (0),
    EngineID int
)
GO

CREATE TABLE Pollers (
    PollerID int IDENTITY(1,1) PRIMARY KEY,
    PollerType nvarchar(50) NOT NULL,
    NetObject nvarchar(50),
    NetObjectType nvarchar(5),
    NetObjectID int,
    Enabled bit NOT NULL DEFAULT (1)
)
GO

CREATE TABLE Settings (
    SettingID nvarchar(100) PRIMARY KEY,
    Name nvarchar(255),
    Description nvarchar(1000),
    Units nvarchar(50),
    Minimum float,
    Maximum float,
    CurrentValue float,
    DefaultValue float
)
GO

CREATE TABLE Credential (
    ID int IDENTITY(1,1) PRIMARY KEY,
    Name nvarchar(255),
    Description nvarchar(1000),
    CredentialType nvarchar(255),
    CredentialOwner nvarchar(255)
)
GO

CREATE TABLE CredentialProperty (
    CredentialID int NOT NULL,
    Name nvarchar(255) NOT NULL,
    Value nvarchar(4000)
)
GO

CREATE TABLE Resources (
    ResourceID int IDENTITY(1,1) PRIMARY KEY,
    ViewID int,
    ViewColumn int,
    Position int,
    ResourceName nvarchar(255),
    ResourceFile nvarchar(255),
    ResourceTitle nvarchar(255),
    ResourceSubTitle nvarchar(255)
)
GO

CREATE TABLE ResourceProperties (
    ResourceID int NOT NULL,
    PropertyName nvarchar(255) NOT NULL,
    PropertyValue nvarchar(4000)
)
GO

CREATE TABLE AlertDefinitions (
    AlertDefID uniqueidentifier PRIMARY KEY,
    AlertName nvarchar(255),
    AlertDescription nvarchar(1000),
    ObjectType nvarchar(50),
    Enabled bit NOT NULL DEFAULT (1)
)
GO

CREATE TABLE AlertStatus (
    AlertDefID uniqueidentifier NOT NULL,
    ActiveObject nvarchar(100) NOT NULL,
    ObjectType nvarchar(50),
    ObjectName nvarchar(255),
    TriggerTimeStamp datetime,
    State int,
    Acknowledged bit NOT NULL DEFAULT (0)
)
GO

CREATE TABLE Limitations (
    LimitationID int NOT NULL,
    NodeID int NOT NULL
)
GO

INSERT INTO EventTypes (EventType, Name, BackColor, Icon) VALUES
    (1, N'Node Down', 16711680, N'1.gif'),
    (5, N'Node Up', 65280, N'5.gif'),
    (9, N'Node Added', 16777215, N'9.gif'),
    (10, N'Interface Down', 16711680, N'10.gif'),
    (11, N'Interface Up', 65280, N'11.gif'),
    (12, N'Interface Removed', 16777215, N'12.gif')
GO
