IF NOT EXISTS (SELECT * FROM dbo.sysobjects WHERE name = 'EventLog')
CREATE TABLE [EventLog] (
	[TimeStamp] datetime NOT NULL,
	[EventType] int NOT NULL,
	[ProvisionedUser] nvarchar(256) NULL,
	[Application] nvarchar(256) NULL,
	[ExecuteDate] datetime NULL,
	[ProvisioningAgent] nvarchar(256) NULL,
	[CommandGuid] nvarchar(64) NULL,
	[ExtraInfo] ntext NULL
)
