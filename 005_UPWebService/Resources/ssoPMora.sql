CREATE TABLE ssoPMEventLog (
	TimeStamp TIMESTAMP NOT NULL,
	EventType NUMBER(10) NOT NULL,
	Application NVARCHAR2(256),
	ProvisionedUser NVARCHAR2(256),
	ExecuteDate TIMESTAMP,
	ProvisioningAgent NVARCHAR2(256),
	CommandGuid NVARCHAR2(64)
)
