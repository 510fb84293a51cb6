/*
 * Holds, as constants, the SQL text for moving stored data into new shapes. Most reads pair with
 * an UPDATE keyed by Id, some statements drop or add columns, and a Settings table keeps one
 * true/false flag per migrated area. Values reach the statements only through named parameters
 * such as @Id, which callers bind; the few literals inside them are fixed.
 */
using System;
using System.Linq;

public class DBQueries
{
    /// <summary>
    /// The UPDATE replaces the whole Configuration value for one Id, so a caller must write back
    /// the complete text it read.
    /// </summary>
    public const string GetActivityConfigurations= "SELECT Id,Configuration from Activityconfigurations";
    public const string MigrateActivityConfigurations = "UPDATE Activityconfigurations SET [Configuration] = @Configuration WHERE [Id]=@Id";

    public const string GetActivities = "SELECT Id,Configuration from Activities";
    public const string MigrateActivities = "UPDATE Activities SET [Configuration] = @Configuration WHERE [Id]=@Id";

    public const string GetResourceByAzureResourceId = "SELECT Id, AzureResourceId, Type from Resources WHERE [AzureResourceId]=@AzureResourceId";
    public const string GetResourceByResourceId = "SELECT AzureResourceId, Type from Resources WHERE [Id]=@Id";

    public const string GetMonitors = "SELECT [Id] ,[SerializedConfiguration],[Type] FROM Monitors";
    public const string MigrateMonitors = "UPDATE Monitors SET [SerializedConfiguration] = @SerializedConfiguration WHERE [Id]=@Id";

    public const string GetDataMonitorResults = "SELECT [Id],[ResourceId],[MetricConfiguration] FROM DataMonitorResults";
    /// <summary>
    /// The foreign key on ResourceId must be dropped before DropDataMonitorResultsColumn runs,
    /// because SQL Server refuses to drop a column that a constraint references.
    /// </summary>
    public const string DropConstraint = "ALTER TABLE DataMonitorResults DROP CONSTRAINT FK_DataMonitorResults_ResourceId";
    /// <summary>
    /// Drops both old columns in one statement; once it has run, GetDataMonitorResults fails
    /// because it still selects them.
    /// </summary>
    public const string DropDataMonitorResultsColumn = "ALTER TABLE DataMonitorResults DROP COLUMN ResourceId, MetricConfiguration";
    /// <summary>
    /// Adds the column that MigrateDataMonitorResults fills per Id, in place of the two dropped
    /// ones.
    /// </summary>
    public const string AddColumnForDataMonitorResults = "ALTER TABLE DataMonitorResults ADD [DataMonitorAlert] nvarchar(max)";
    public const string MigrateDataMonitorResults = "UPDATE DataMonitorResults SET [DataMonitorAlert]=@DataMonitorAlert WHERE [Id]=@Id";

    public const string GetUserEmail = "SELECT EmailId FROM Users WHERE Id = @Id";
    /// <summary>
    /// Governance audit rows carry ProcessedById, and the Migrate statements write ProcessedBy for
    /// the same Id. The Drop statements remove ProcessedById, so they belong after every read of
    /// it.
    /// </summary>
    public const string GetGAManagementRecords = "SELECT Id, ProcessedById FROM [dbo].[GovernanceAudit_Management]";
    public const string GetGAMessagingRecords = "SELECT Id, ProcessedById FROM [dbo].[GovernanceAudit_Messaging]";
    public const string MigrateGAManagementRecords = "UPDATE GovernanceAudit_Management SET ProcessedBy = @ProcessedBy WHERE Id = @Id";
    public const string MigrateGAMessagingRecords = "UPDATE GovernanceAudit_Messaging SET ProcessedBy = @ProcessedBy WHERE Id = @Id";
    public const string DropGAManagementColumn = "ALTER TABLE GovernanceAudit_Management DROP COLUMN ProcessedById";
    public const string DropGAMessagingColumn = "ALTER TABLE GovernanceAudit_Messaging DROP COLUMN ProcessedById";
    /// <summary>
    /// Counts matching columns in INFORMATION_SCHEMA; a result of 0 means the column is absent,
    /// which lets a caller skip a DROP COLUMN that already ran.
    /// </summary>
    public const string GetColumnCount = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @Table AND COLUMN_NAME = @Column";

    public const string GetCompositeApplications = "SELECT Id FROM CompositeApplications";
    public const string GetCAResourceMappingsByCAId = "SELECT * FROM [dbo].[Mapping_CompositeApplication_Resource] WHERE CompositeApplicationId = @CompositeApplicationId";
    public const string GetMonitorsByCAId = "SELECT * FROM Monitors WHERE CompositeApplicationId = @CompositeApplicationId";
    public const string GetDataMonitorsByCAId = "SELECT * FROM DataMonitor WHERE CompositeApplicationId = @CompositeApplicationId";
    public const string GetWatchMonitorsByCAId = "SELECT * FROM Watch WHERE CompositeApplicationId = @CompositeApplicationId";
    public const string GetMappingMonitorResource = "SELECT * FROM Mapping_Monitor_Resource WHERE MonitorId = @MonitorId AND ResourceId = @ResourceId";
    public const string GetMappingDMResource = "SELECT * FROM Mapping_DataMonitor_Resource WHERE DataMonitorId = @DataMonitorId AND ResourceId = @ResourceId";
    public const string GetMappingWatchResource = "SELECT * FROM Mapping_Watch_Resource WHERE WatchId = @WatchId AND ResourceId = @ResourceId";
    public const string UpdateMonitorIssues = @"UPDATE Mapping_CompositeApplication_Resource
                                                SET ThresholdMonitorIssues = @ThresholdMonitorIssues,
                                                StatusMonitorIssues = @StatusMonitorIssues,
                                                DataMonitorIssues = @DataMonitorIssues,
                                                WatchMonitorIssues = @WatchMonitorIssues,
                                                MonitorStatus = 4
                                                WHERE Id=@Id";
    /// <summary>
    /// Sets MonitorStatus to 3 where all four issue columns equal ''. A NULL column never equals
    /// '', so such rows keep their status.
    /// </summary>
    public const string UpdateMonitorState = @" UPDATE [Mapping_CompositeApplication_Resource]
                                                SET MonitorStatus = 3 WHERE 
                                                ThresholdMonitorIssues='' AND 
                                                StatusMonitorIssues='' AND 
                                                WatchMonitorIssues='' AND 
                                                DataMonitorIssues =''";

    /// <summary>
    /// Ids 1, 2 and 3 are excluded; UserRole handles Id 3 separately by overwriting its JsonConfig.
    /// </summary>
    public const string GetUserRoles = @"SELECT [Id]
                                        ,[JsonConfig]
                                        ,[Role]
                                        ,[RoleDescription]
                                        FROM [dbo].[Roles] WHERE [Id] NOT IN (1,2,3)";
    public const string UpdateUserConfig = @"UPDATE [dbo].[Roles] SET [JsonConfig] = @JsonConfig WHERE Id = @Id";
    /// <summary>
    /// Only the isActivitiesUpgraded key is checked, and its presence is taken to mean all six
    /// flags were seeded.
    /// </summary>
    public const string checkSettingsValues = @"SELECT * FROM Settings WHERE keyName='isActivitiesUpgraded'";
    /// <summary>
    /// Seeds six flags, each with a new GUID Id and the text 'false'. The statement has no
    /// existence check of its own, so Migration.SetSettingsValues runs checkSettingsValues first.
    /// </summary>
    public const string insertModulesToSettings = @"INSERT INTO [dbo].[Settings]
           ([Id]
           ,[KeyName]
           ,[KeyValue])
            VALUES
           (NEWID()
           ,'isActivitiesUpgraded'
           ,'false'),
		   (NEWID()
           ,'isDMResultsUpgraded'
           ,'false'),
		   (NEWID()
           ,'isMonitorsUpgraded'
           ,'false'),
		   (NEWID()
           ,'isGAUpgraded'
           ,'false'),
		   (NEWID()
           ,'isMapping_CA_ResourceUpgraded'
           ,'false'),
		   (NEWID()
           ,'isUserRoleUpgraded'
           ,'false')";
    /// <summary>
    /// Flag values are stored as the text 'true' or 'false', and a key with no row is left
    /// untouched.
    /// </summary>
    public const string updateTableUpgradeStatus = @"UPDATE Settings SET KeyValue='true' WHERE keyName=@KeyName";
    public const string getTableUpgradeStatus = @"SELECT * FROM Settings WHERE keyName=@KeyName";
    public const string updateDataMonitors = @"UPDATE DataMonitor SET IsProcessing = 0";
}
