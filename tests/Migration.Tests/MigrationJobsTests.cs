/*
 * Checks the data each migration job leaves behind: connection-string checking, the upgrade flags
 * in Settings, Monitors XML per type, and DataMonitorResults turned into alert lists. It also
 * covers Activities JSON with resource Ids looked up by Azure path, governance emails,
 * composite-application issue entries, role rights and the IsProcessing reset. Each test seeds
 * rows through the inherited Exec helper, calls one job, then reads back with Rows or Scalar. A
 * query naming a dropped column must fail with SqlException.
 */
using System.Data.SqlClient;
using Galradex._4_to_2._0_migration;
using Xunit;

namespace MigrationTests
{
    /// <summary>One test a job, each step run with the connection string as Program.Main runs it.</summary>
    public class MigrationJobsTests : StandInDatabase
    {
        /// <summary>
        /// Every field of this old Threshold XML carries a distinct value, so the assertions can
        /// tell that each one landed in the matching ThresholdMonitor property; it has no
        /// NotificationCount element.
        /// </summary>
        private const string ThresholdXml = "<MonitorConfiguration><Threshold><AlertWaitDurationInMinutes>5</AlertWaitDurationInMinutes><ContinuousErrorMaxCount>2</ContinuousErrorMaxCount><IsAlertOnCorrection>true</IsAlertOnCorrection><IsRestricted>true</IsRestricted><DaysOfWeek><string>Monday</string></DaysOfWeek><StartTime>08:00</StartTime><EndTime>18:00</EndTime></Threshold></MonitorConfiguration>";
        private const string StatusXml = "<MonitorConfiguration><HealthStatus><DaysOfWeek><string>Friday</string></DaysOfWeek><TimesOfDay><string>09:00</string></TimesOfDay></HealthStatus></MonitorConfiguration>";

        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own composite
        /// application Id.
        /// </summary>
        private readonly Guid appId = Guid.NewGuid();

        [Fact]
        public void ConnectionCheckGivesEmptyForAStringThatOpensAndTheMessageOtherwise()
        {
            Assert.Equal(string.Empty, TestConnectionString.TestConnectionStringIsValid(ConnectionString));
            // The misspelled keyword makes the string unusable, and the check returns the error
            // text instead of throwing; Contains is case-sensitive, so the text must hold the
            // keyword in lower case.
            Assert.Contains("sevrer", TestConnectionString.TestConnectionStringIsValid("Sevrer=127.0.0.1;User Id=sa"));
        }

        [Fact]
        public void UpgradeFlagsAreSeededOnceAndReadBackAfterTheyAreSet()
        {
            var migration = new global::Migration();
            migration.SetSettingsValues(ConnectionString);
            // The method is called twice on purpose: exactly six rows with KeyValue false after
            // two calls means the second call adds no duplicates and resets nothing; after
            // SetTableUpgradeStatus that count would drop to five.
            migration.SetSettingsValues(ConnectionString);

            Assert.Equal(6, Rows("SELECT KeyName FROM Settings WHERE KeyValue = @p0", "false").Count);
            Assert.False(migration.TestIfModuleUpgraded(ConnectionString, "isGAUpgraded"));
            migration.SetTableUpgradeStatus(ConnectionString, "isGAUpgraded");
            Assert.True(migration.TestIfModuleUpgraded(ConnectionString, "isGAUpgraded"));
            // Setting one flag leaves the others false, so each flag is read by its own key name.
            Assert.False(migration.TestIfModuleUpgraded(ConnectionString, "isMonitorsUpgraded"));
        }

        [Fact]
        public void MonitorsGetThePerTypeXml()
        {
            Guid threshold = Guid.NewGuid(), status = Guid.NewGuid();
            Exec("INSERT INTO Monitors (Id, Name, Type, SerializedConfiguration) VALUES (@p0, @p1, @p2, @p3), (@p4, @p5, @p6, @p7)",
                threshold, "threshold", MonitorType.Threshold, ThresholdXml, status, "status", MonitorType.Status, StatusXml);
            Guid emptyThreshold = Guid.NewGuid(), nullStatus = Guid.NewGuid();
            Exec("INSERT INTO Monitors (Id, Name, Type, SerializedConfiguration) VALUES (@p0, @p1, @p2, @p3), (@p4, @p5, @p6, NULL)",
                emptyThreshold, "empty", MonitorType.Threshold, "", nullStatus, "none", MonitorType.Status);

            new Monitors().Migrate(ConnectionString);

            var newThreshold = XMLSerializerHelper.Deserialize<ThresholdMonitor>((string)Scalar("SELECT SerializedConfiguration FROM Monitors WHERE Id = @p0", threshold));
            // NotificationCount has no source in the old XML and comes out as 0, while
            // ContinuousErrorMaxCount keeps its own 2 rather than feeding NotificationCount.
            Assert.Equal(0, newThreshold.NotificationCount);
            Assert.Equal((5, 2, true, true, "08:00", "18:00"), (newThreshold.AlertWaitDurationInMinutes, newThreshold.ContinuousErrorMaxCount,
                newThreshold.IsAlertOnCorrection, newThreshold.IsRestricted, newThreshold.StartTime, newThreshold.EndTime));
            Assert.Equal(new[] { "Monday" }, newThreshold.DaysOfWeek);
            var newStatus = XMLSerializerHelper.Deserialize<StatusMonitor>((string)Scalar("SELECT SerializedConfiguration FROM Monitors WHERE Id = @p0", status));
            Assert.Equal(new[] { "Friday" }, newStatus.DaysOfWeek);
            Assert.Equal(new[] { "09:00" }, newStatus.TimesOfDay);
            // An empty configuration stays an empty string and a NULL stays DBNull, so the step
            // must skip both instead of parsing them.
            Assert.Equal(string.Empty, Scalar("SELECT SerializedConfiguration FROM Monitors WHERE Id = @p0", emptyThreshold));
            Assert.Equal(DBNull.Value, Scalar("SELECT SerializedConfiguration FROM Monitors WHERE Id = @p0", nullStatus));
        }

        [Fact]
        public void DataMonitorResultsBecomeAlertListsAndLoseTheirOldColumns()
        {
            Guid resource = Guid.NewGuid();
            Exec("INSERT INTO Resources (Id, AzureResourceId, Type) VALUES (@p0, @p1, @p2)", resource, "/queues/orders", 2);
            Exec("INSERT INTO DataMonitorResults (Id, ResourceId, MetricConfiguration) VALUES (@p0, @p1, @p2)", Guid.NewGuid(), resource,
                "<ArrayOfMetricsConfiguration><MetricsConfiguration><MetricName>ActiveMessages</MetricName><ExpectedOperator>GreaterThan</ExpectedOperator><ActualCount>7</ActualCount><Status>Warning</Status></MetricsConfiguration></ArrayOfMetricsConfiguration>");

            new DataMonitorResult().Migrate(ConnectionString);

            var alert = Assert.Single(XMLSerializerHelper.Deserialize<List<DataMonitorAlert>>((string)Scalar("SELECT DataMonitorAlert FROM DataMonitorResults")));
            // The alert takes ResourceId from the old column, and AzureResourceId and ResourceType
            // 2 from the matching Resources row, so the step has to join the two before the
            // ResourceId column is dropped.
            Assert.Equal((resource, "/queues/orders", 2), (alert.ResourceId, alert.AzureResourceId, alert.ResourceType));
            var metric = Assert.Single(alert.MetricsConfiguration);
            Assert.Equal(("ActiveMessages", MinMessagesOperator.GreaterThan, 7, DataMonitoringStatus.Warning), (metric.MetricName, metric.ExpectedOperator, metric.ActualCount, metric.Status));
            Assert.Throws<SqlException>(() => Rows("SELECT ResourceId FROM DataMonitorResults"));
            Assert.Throws<SqlException>(() => Rows("SELECT MetricConfiguration FROM DataMonitorResults"));
        }

        [Fact]
        public void ActivitiesKeepTheAzureIdsAndGetTheMatchingResourceIds()
        {
            Guid source = Guid.NewGuid();
            Exec("INSERT INTO Resources (Id, AzureResourceId, Type) VALUES (@p0, @p1, @p2)", source, "/queues/in", 2);
            // The old JSON holds Azure paths under SourceResourceId and DestinationResourceId; the
            // new JSON keeps them as SourceAzureId and DestinationAzureId and puts Resources Ids
            // in the Id fields, with Guid.Empty for /queues/gone, which no Resources row has.
            const string old = "{\"Type\":7,\"SourceResourceId\":\"/queues/in\",\"DestinationResourceId\":\"/queues/gone\",\"RunCount\":3}";
            Guid configuration = Guid.NewGuid(), activity = Guid.NewGuid();
            Exec("INSERT INTO Activityconfigurations (Id, Configuration) VALUES (@p0, @p1)", configuration, old);
            Exec("INSERT INTO Activities (Id, Configuration) VALUES (@p0, @p1)", activity, old);

            new Activities().Migrate(ConnectionString);

            foreach (string table in new[] { "Activityconfigurations", "Activities" })
            {
                var config = JsonSerializerHelper.Deserialize<NewConfig>((string)Scalar($"SELECT Configuration FROM {table}"));
                Assert.Equal(("/queues/in", "/queues/gone"), (config.SourceAzureId, config.DestinationAzureId));
                Assert.Equal((source, Guid.Empty), (config.SourceResourceId, config.DestinationResourceId));
                // Fields the step does not remap, such as Type and RunCount, must survive the
                // rewrite unchanged.
                Assert.Equal((ActivityType.ResubmitQueueDLMessages, 3), (config.Type, config.RunCount));
            }
        }

        [Fact]
        public void GovernanceAndAuditRowsGetTheUsersEmail()
        {
            Guid user = Guid.NewGuid();
            Exec("INSERT INTO Users (Id, EmailId) VALUES (@p0, @p1)", user, "ann@example.com");
            Exec("INSERT INTO GovernanceAudit_Management (Id, ProcessedById) VALUES (@p0, @p1)", Guid.NewGuid(), user);
            // Messaging stores the user as the upper-case text of the Guid while Management stores
            // the Guid itself, so the email lookup must match both forms.
            Exec("INSERT INTO GovernanceAudit_Messaging (Id, ProcessedById) VALUES (@p0, @p1)", Guid.NewGuid(), user.ToString().ToUpperInvariant());

            new GovernaceAudit().Migrate(ConnectionString);

            foreach (string table in new[] { "GovernanceAudit_Management", "GovernanceAudit_Messaging" })
            {
                Assert.Equal("ann@example.com", Scalar($"SELECT ProcessedBy FROM {table}"));
                Assert.Throws<SqlException>(() => Rows($"SELECT ProcessedById FROM {table}"));
            }
        }

        [Fact]
        public void CompositeApplicationResourcesGetNotProcessedEntriesForTheirMonitors()
        {
            Guid mapped = Guid.NewGuid(), unmapped = Guid.NewGuid(), mappedRow = Guid.NewGuid(), unmappedRow = Guid.NewGuid();
            Guid threshold = Guid.NewGuid(), status = Guid.NewGuid(), dataMonitor = Guid.NewGuid(), watch = Guid.NewGuid();
            Exec("INSERT INTO CompositeApplications (Id) VALUES (@p0)", appId);
            // @p1 is used twice, putting both resource rows in the same application; only mapped
            // then gets monitor links, which sets up the NotProcessed and NotMapped outcomes.
            Exec("INSERT INTO Mapping_CompositeApplication_Resource (Id, CompositeApplicationId, ResourceId) VALUES (@p0, @p1, @p2), (@p3, @p1, @p4)",
                mappedRow, appId, mapped, unmappedRow, unmapped);
            Exec("INSERT INTO Monitors (Id, Name, Type, CompositeApplicationId) VALUES (@p0, @p1, @p2, @p3), (@p4, @p5, @p6, @p3)",
                threshold, "cpu", MonitorType.Threshold, appId, status, "health", MonitorType.Status);
            Exec("INSERT INTO DataMonitor (Id, Name, CompositeApplicationId) VALUES (@p0, @p1, @p2)", dataMonitor, "orders", appId);
            Exec("INSERT INTO Watch (Id, Name, CompositeApplicationId) VALUES (@p0, @p1, @p2)", watch, "dead letters", appId);
            // Both the threshold and the status monitor point at mapped through the repeated @p2.
            Exec("INSERT INTO Mapping_Monitor_Resource (MonitorId, ResourceId) VALUES (@p0, @p2), (@p1, @p2)", threshold, status, mapped);
            Exec("INSERT INTO Mapping_DataMonitor_Resource (DataMonitorId, ResourceId) VALUES (@p0, @p1)", dataMonitor, mapped);
            Exec("INSERT INTO Mapping_Watch_Resource (WatchId, ResourceId) VALUES (@p0, @p1)", watch, mapped);

            new Mapping_CA_Resource().Migrate(ConnectionString);

            object[] row = Rows("SELECT ThresholdMonitorIssues, StatusMonitorIssues, DataMonitorIssues, WatchMonitorIssues, MonitorStatus FROM Mapping_CompositeApplication_Resource WHERE Id = @p0", mappedRow).Single();
            var expected = new[] { (threshold, "cpu"), (status, "health"), (dataMonitor, "orders"), (watch, "dead letters") };
            // Columns come back in SELECT order, so entry i of expected pairs each issues column
            // with the monitor of that kind: one MonitorIssues per monitor, named after it,
            // NotProcessed and with no issues yet.
            for (int i = 0; i < expected.Length; i++)
            {
                var issues = Assert.Single(JsonSerializerHelper.Deserialize<List<MonitorIssues>>((string)row[i]));
                Assert.Equal((expected[i].Item1, expected[i].Item2, Status.NotProcessed), (issues.MonitorId, issues.MonitorName, issues.Status));
                Assert.Empty(issues.Issues);
            }
            Assert.Equal((int)Status.NotProcessed, row[4]);
            // The resource with no monitor links gets NotMapped instead of NotProcessed, compared
            // as the enum's int value.
            Assert.Equal((int)Status.NotMapped, Scalar("SELECT MonitorStatus FROM Mapping_CompositeApplication_Resource WHERE Id = @p0", unmappedRow));
        }

        [Fact]
        public void UserRolesGetTheNewRights()
        {
            Guid otherApp = Guid.NewGuid();
            Exec("INSERT INTO CompositeApplications (Id) VALUES (@p0), (@p1)", appId, otherApp);
            // Roles 1 and 3 share the {} JSON through @p1, but only the User row is rewritten;
            // role 4 is a Custom role whose empty Monitoring list must come out as Read_Only and
            // Manage, and whose IsAdmin true must come out false.
            Exec("INSERT INTO Roles (Id, JsonConfig, Role) VALUES (@p0, @p1, @p2), (@p3, @p1, @p4), (@p5, @p6, @p7)", 1, "{}", "Admin", 3, "User", 4,
                "{\"IsAdmin\":true,\"Monitoring\":[],\"Data_Monitoring\":[\"Manage\"],\"Watch_Monitoring\":[],\"Service_Bus\":[\"Read_Only\"]}", "Custom");
            Exec("INSERT INTO Roles (Id, JsonConfig) VALUES (@p0, NULL), (@p1, @p2), (@p3, @p4)", 5, 6, "", 7, "{\"Monitoring\":[\"Read_Only\"]}");

            new UserRole().Migrate(ConnectionString);

            var user = JsonSerializerHelper.Deserialize<NewUserConfig>((string)Scalar("SELECT JsonConfig FROM Roles WHERE Id = @p0", 3));
            // Allowed_CA holds the Id text of every CompositeApplications row; both sides are
            // sorted so that the order the step writes them in does not matter.
            Assert.Equal(new[] { appId, otherApp }.Select(id => id.ToString()).OrderBy(id => id), user.Allowed_CA.OrderBy(id => id));
            Assert.Equal(new[] { "Retrieve_Message", "Access_Message_Content", "Process_Message" }, user.Operations);
            Assert.Equal(new[] { "View", "Download" }, user.Governance_Audit);
            foreach (var rights in new[] { user.Activities, user.Azure_Functions, user.Composite_Application, user.Event_Hub, user.Logic_App, user.Monitoring, user.Relays, user.Service_Bus })
            {
                Assert.Equal(new[] { "Read_Only", "Manage" }, rights);
            }
            var custom = JsonSerializerHelper.Deserialize<NewUserConfig>((string)Scalar("SELECT JsonConfig FROM Roles WHERE Id = @p0", 4));
            Assert.Equal(new[] { "Read_Only", "Manage" }, custom.Monitoring);
            Assert.Equal(new[] { "Read_Only" }, custom.Service_Bus);
            Assert.False(custom.IsAdmin);
            Assert.Equal("{}", Scalar("SELECT JsonConfig FROM Roles WHERE Id = @p0", 1));
            // NULL and empty JsonConfig rows are left as they were, and role 7's non-empty
            // Monitoring list is kept rather than widened.
            Assert.Equal(new object[] { DBNull.Value, "" }, Rows("SELECT JsonConfig FROM Roles WHERE Id IN (5, 6) ORDER BY Id").Select(row => row[0]));
            Assert.Equal(new[] { "Read_Only" }, JsonSerializerHelper.Deserialize<NewUserConfig>((string)Scalar("SELECT JsonConfig FROM Roles WHERE Id = @p0", 7)).Monitoring);
        }

        [Fact]
        public void DataMonitorProcessingIsReset()
        {
            // @p2 supplies 1 to both rows, so both start as processing; the stored bit comes back
            // as bool, which is why two false values are expected.
            Exec("INSERT INTO DataMonitor (Id, Name, IsProcessing) VALUES (@p0, @p1, @p2), (@p3, @p4, @p2)", Guid.NewGuid(), "a", 1, Guid.NewGuid(), "b");

            new global::Migration().UpdateDMIsProcessing(ConnectionString);

            Assert.Equal(new object[] { false, false }, Rows("SELECT IsProcessing FROM DataMonitor").Select(row => row[0]));
        }
    }
}
