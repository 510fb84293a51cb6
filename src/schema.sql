-- The database as the migration program finds it: 1.x data in a schema that already carries the
-- 2.0 columns that the steps write (DataMonitorResults.DataMonitorAlert,
-- GovernanceAudit_*.ProcessedBy, the issue columns and MonitorStatus).
CREATE TABLE [dbo].[Settings] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [KeyName] nvarchar(256) NOT NULL, [KeyValue] nvarchar(max) NULL);
CREATE TABLE [dbo].[Monitors] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(256) NOT NULL, [Type] int NOT NULL, [SerializedConfiguration] nvarchar(max) NULL, [CompositeApplicationId] uniqueidentifier NULL);
CREATE TABLE [dbo].[DataMonitor] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(256) NOT NULL, [CompositeApplicationId] uniqueidentifier NULL, [IsProcessing] bit NOT NULL DEFAULT 0);
CREATE TABLE [dbo].[Watch] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Name] nvarchar(256) NOT NULL, [CompositeApplicationId] uniqueidentifier NULL);
CREATE TABLE [dbo].[DataMonitorResults] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ResourceId] uniqueidentifier NULL, [MetricConfiguration] nvarchar(max) NULL, [DataMonitorAlert] nvarchar(max) NULL);
CREATE TABLE [dbo].[Resources] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [AzureResourceId] nvarchar(1024) NULL, [Type] int NOT NULL);
CREATE TABLE [dbo].[Activityconfigurations] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Configuration] nvarchar(max) NULL);
CREATE TABLE [dbo].[Activities] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Configuration] nvarchar(max) NULL);
CREATE TABLE [dbo].[Users] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [EmailId] nvarchar(256) NULL);
CREATE TABLE [dbo].[GovernanceAudit_Management] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ProcessedById] uniqueidentifier NULL, [ProcessedBy] nvarchar(256) NULL);
CREATE TABLE [dbo].[GovernanceAudit_Messaging] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [ProcessedById] uniqueidentifier NULL, [ProcessedBy] nvarchar(256) NULL);
CREATE TABLE [dbo].[CompositeApplications] ([Id] uniqueidentifier NOT NULL PRIMARY KEY);
CREATE TABLE [dbo].[Mapping_CompositeApplication_Resource] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [CompositeApplicationId] uniqueidentifier NOT NULL, [ResourceId] uniqueidentifier NOT NULL, [ThresholdMonitorIssues] nvarchar(max) NULL, [StatusMonitorIssues] nvarchar(max) NULL, [DataMonitorIssues] nvarchar(max) NULL, [WatchMonitorIssues] nvarchar(max) NULL, [MonitorStatus] int NULL);
CREATE TABLE [dbo].[Mapping_Monitor_Resource] ([MonitorId] uniqueidentifier NOT NULL, [ResourceId] uniqueidentifier NOT NULL);
CREATE TABLE [dbo].[Mapping_DataMonitor_Resource] ([DataMonitorId] uniqueidentifier NOT NULL, [ResourceId] uniqueidentifier NOT NULL);
CREATE TABLE [dbo].[Mapping_Watch_Resource] ([WatchId] uniqueidentifier NOT NULL, [ResourceId] uniqueidentifier NOT NULL);
CREATE TABLE [dbo].[Roles] ([Id] int NOT NULL PRIMARY KEY, [JsonConfig] nvarchar(max) NULL, [Role] nvarchar(256) NULL, [RoleDescription] nvarchar(max) NULL);
