using System.Data.SqlClient;
using Xunit;

namespace MigrationTests
{
    /// <summary>The branches and error paths that the steps rest on.</summary>
    public class BranchTests : StandInDatabase
    {
        [Fact]
        public void EmptyTablesStillLoseTheirOldColumns()
        {
            new DataMonitorResult().Migrate(ConnectionString);
            new GovernaceAudit().Migrate(ConnectionString);

            foreach (string column in new[] { "ResourceId FROM DataMonitorResults", "MetricConfiguration FROM DataMonitorResults",
                "ProcessedById FROM GovernanceAudit_Management", "ProcessedById FROM GovernanceAudit_Messaging" })
            {
                Assert.Throws<SqlException>(() => Rows($"SELECT {column}"));
            }
        }

        [Fact]
        public void GovernanceAndAuditStopsWhenTheUserIsGoneAndKeepsItsColumn()
        {
            Guid row = Guid.NewGuid();
            Exec("INSERT INTO GovernanceAudit_Management (Id, ProcessedById) VALUES (@p0, @p1)", row, Guid.NewGuid());

            var error = Assert.Throws<SqlException>(() => new GovernaceAudit().Migrate(ConnectionString));

            Assert.Contains("expects the parameter '@ProcessedBy', which was not supplied", error.Message);

            Assert.Single(Rows("SELECT ProcessedById FROM GovernanceAudit_Management WHERE Id = @p0", row));
        }

        [Fact]
        public void AMonitorOfAnotherTypeGetsAnEmptyConfiguration()
        {
            Exec("INSERT INTO Monitors (Id, Name, Type, SerializedConfiguration) VALUES (@p0, @p1, @p2, @p3)",
                Guid.NewGuid(), "data", MonitorType.DataMonitor, "<MonitorConfiguration />");

            new Monitors().Migrate(ConnectionString);

            Assert.Equal(string.Empty, Scalar("SELECT SerializedConfiguration FROM Monitors"));
        }

        [Fact]
        public void WithNoCompositeApplicationsTheUserRoleGetsEveryRightAndAnEmptyAllowedCa()
        {
            Exec("INSERT INTO Roles (Id, JsonConfig) VALUES (@p0, @p1)", 3, "{}");

            new UserRole().Migrate(ConnectionString);

            var user = JsonSerializerHelper.Deserialize<NewUserConfig>((string)Scalar("SELECT JsonConfig FROM Roles WHERE Id = @p0", 3));
            Assert.Empty(user.Allowed_CA);
            Assert.Equal(new[] { "Read_Only", "Manage" }, user.Monitoring);
        }

        [Fact]
        public void SerializerHelpersRoundTripTheProgramsClassesAndRefuseNull()
        {
            var issues = new MonitorIssues { MonitorId = Guid.NewGuid(), MonitorName = "cpu", Status = Status.Error,
                Issues = new List<Issue> { new Issue { Type = IssueType.Warning, Information = "slow" } } };
            string json = JsonSerializerHelper.Serialize(issues);
            Assert.Contains("\"Type\":\"Warning\"", json);
            var back = JsonSerializerHelper.Deserialize<MonitorIssues>(json);
            Assert.Equal((issues.MonitorId, "cpu", Status.Error, "slow"), (back.MonitorId, back.MonitorName, back.Status, back.Issues.Single().Information));

            var threshold = new ThresholdMonitor { NotificationCount = 2, StartTime = "08:00", DaysOfWeek = new List<string> { "Monday" } };
            var xml = XMLSerializerHelper.Deserialize<ThresholdMonitor>(XMLSerializerHelper.Serialize(threshold).OuterXml);
            Assert.Equal((2, "08:00", "Monday"), (xml.NotificationCount, xml.StartTime, xml.DaysOfWeek.Single()));

            Assert.Throws<ArgumentException>(() => JsonSerializerHelper.Serialize(null));
            Assert.Throws<ArgumentException>(() => JsonSerializerHelper.Deserialize<MonitorIssues>((string)null));
            Assert.Throws<ArgumentException>(() => XMLSerializerHelper.Deserialize<ThresholdMonitor>((string)null));
        }
    }
}
