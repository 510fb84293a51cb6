/*
 * Runs the migration steps against a database seeded per test, through the inherited connection
 * string and the Exec, Rows and Scalar helpers. It covers cases beyond the main path: tables with
 * no rows, rows that make a step throw partway, a rerun after the data is repaired, a monitor of
 * an unhandled type, a user role with no composite applications, and the serializer helpers. Each
 * test seeds rows, runs one step's Migrate, then reads the tables back.
 */
using System.Data.SqlClient;
using System.Text;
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

            // Nothing is inserted, so these checks pass only if each step drops its old columns
            // even when there are no rows to convert; a query naming a dropped column fails with
            // SqlException.
            foreach (string column in new[] { "ResourceId FROM DataMonitorResults", "MetricConfiguration FROM DataMonitorResults",
                "ProcessedById FROM GovernanceAudit_Management", "ProcessedById FROM GovernanceAudit_Messaging" })
            {
                Assert.Throws<SqlException>(() => Rows($"SELECT {column}"));
            }
        }

        [Fact]
        public void GovernanceAndAuditWritesNullForAGoneUserAndARunAfterAFailureFinishesTheSecondTable()
        {
            Guid user = Guid.NewGuid(), gone = Guid.NewGuid(), kept = Guid.NewGuid(), orphan = Guid.NewGuid();
            Exec("INSERT INTO Users (Id, EmailId) VALUES (@p0, @p1)", user, "ann@example.com");
            // The @pN placeholders take the extra arguments in order, so kept points at the seeded
            // user while orphan points at gone, an Id that no Users row has.
            Exec("INSERT INTO GovernanceAudit_Management (Id, ProcessedById) VALUES (@p0, @p1), (@p2, @p3)", kept, user, orphan, gone);
            Exec("INSERT INTO GovernanceAudit_Messaging (Id) VALUES (@p0)", Guid.NewGuid());

            // The Messaging row was inserted with no ProcessedById, and that null makes the step
            // throw; Assert.Throws requires exactly InvalidCastException, not a derived type, so a
            // change in how the null is read fails here.
            Assert.Throws<InvalidCastException>(() => new GovernaceAudit().Migrate(ConnectionString));
            Exec("UPDATE GovernanceAudit_Messaging SET ProcessedById = @p0", gone);
            new GovernaceAudit().Migrate(ConnectionString);

            Assert.Equal("ann@example.com", Scalar("SELECT ProcessedBy FROM GovernanceAudit_Management WHERE Id = @p0", kept));
            Assert.Equal(DBNull.Value, Scalar("SELECT ProcessedBy FROM GovernanceAudit_Management WHERE Id = @p0", orphan));
            Assert.Equal(DBNull.Value, Scalar("SELECT ProcessedBy FROM GovernanceAudit_Messaging"));
            Assert.Throws<SqlException>(() => Rows("SELECT ProcessedById FROM GovernanceAudit_Messaging"));
        }

        [Fact]
        public void ActivitiesStopAtABadConfigurationAndARunAfterItConvertsOnlyTheRest()
        {
            Guid source = Guid.NewGuid(), nullRow = Guid.NewGuid(), badRow = Guid.NewGuid();
            Exec("INSERT INTO Resources (Id, AzureResourceId, Type) VALUES (@p0, @p1, @p2)", source, "/queues/in", 2);
            const string old = "{\"Type\":7,\"SourceResourceId\":\"/queues/in\"}";
            Exec("INSERT INTO Activityconfigurations (Id, Configuration) VALUES (@p0, @p1), (@p2, NULL)", Guid.NewGuid(), old, nullRow);
            Exec("INSERT INTO Activities (Id, Configuration) VALUES (@p0, @p1), (@p2, @p3)", Guid.NewGuid(), old, badRow, "{not json");

            // The two faults are repaired one at a time: the null configuration row stops the step
            // with InvalidCastException, and only after it is fixed does the malformed Activities
            // row surface.
            Assert.Throws<InvalidCastException>(() => new Activities().Migrate(ConnectionString));
            Exec("UPDATE Activityconfigurations SET Configuration = @p0 WHERE Id = @p1", old, nullRow);
            // ThrowsAny accepts any type derived from JsonException, such as the reader exception
            // a parse failure raises, where Throws would need the exact type.
            Assert.ThrowsAny<Newtonsoft.Json.JsonException>(() => new Activities().Migrate(ConnectionString));
            Exec("UPDATE Activities SET Configuration = @p0 WHERE Id = @p1", old, badRow);
            new Activities().Migrate(ConnectionString);

            // Every row of both tables is checked after the last run, so rows converted by an
            // earlier partial run must still deserialize as NewConfig with the matched resource
            // Id.
            foreach (var row in Rows("SELECT Configuration FROM Activityconfigurations").Concat(Rows("SELECT Configuration FROM Activities")))
            {
                var config = JsonSerializerHelper.Deserialize<NewConfig>((string)row[0]);
                Assert.Equal(("/queues/in", source), (config.SourceAzureId, config.SourceResourceId));
            }
        }

        [Fact]
        public void AMonitorOfAnotherTypeGetsAnEmptyConfiguration()
        {
            Exec("INSERT INTO Monitors (Id, Name, Type, SerializedConfiguration) VALUES (@p0, @p1, @p2, @p3)",
                Guid.NewGuid(), "data", MonitorType.DataMonitor, "<MonitorConfiguration />");

            new Monitors().Migrate(ConnectionString);

            // A DataMonitor-type monitor is not converted, and its old XML is replaced by an empty
            // string rather than kept or set to null.
            Assert.Equal(string.Empty, Scalar("SELECT SerializedConfiguration FROM Monitors"));
        }

        [Fact]
        public void WithNoCompositeApplicationsTheUserRoleGetsEveryRightAndAnEmptyAllowedCa()
        {
            // Id 3 is seeded with no Role value and no CompositeApplications rows, yet it still
            // gets the user rights, with Allowed_CA written as an empty list.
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
            // Enums are written by name, so Issue.Type appears as the string Warning rather than
            // as its number.
            Assert.Contains("\"Type\":\"Warning\"", json);
            var back = JsonSerializerHelper.Deserialize<MonitorIssues>(json);
            Assert.Equal((issues.MonitorId, "cpu", Status.Error, "slow"), (back.MonitorId, back.MonitorName, back.Status, back.Issues.Single().Information));

            var threshold = new ThresholdMonitor { NotificationCount = 2, StartTime = "08:00", DaysOfWeek = new List<string> { "Monday" } };
            var xml = XMLSerializerHelper.Deserialize<ThresholdMonitor>(XMLSerializerHelper.Serialize(threshold).OuterXml);
            Assert.Equal((2, "08:00", "Monday"), (xml.NotificationCount, xml.StartTime, xml.DaysOfWeek.Single()));

            // Assert.Throws needs exactly ArgumentException, so a helper that threw
            // ArgumentNullException for null would fail these checks.
            Assert.Throws<ArgumentException>(() => JsonSerializerHelper.Serialize(null));
            Assert.Throws<ArgumentException>(() => JsonSerializerHelper.Deserialize<MonitorIssues>((string)null));
            Assert.Throws<ArgumentException>(() => XMLSerializerHelper.Deserialize<ThresholdMonitor>((string)null));

            string file = Path.GetTempFileName();
            // Encoding.Latin1 writes é as the single byte 0xE9, which is not valid UTF-8, so Café
            // comes back only if DeserializeFromXmlFile reads the file by its ISO-8859-1
            // declaration.
            File.WriteAllBytes(file, Encoding.Latin1.GetBytes("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><ThresholdMonitor><StartTime>Café</StartTime></ThresholdMonitor>"));
            Assert.Equal("Café", XMLSerializerHelper.DeserializeFromXmlFile<ThresholdMonitor>(file).StartTime);
            File.Delete(file);
        }
    }
}
