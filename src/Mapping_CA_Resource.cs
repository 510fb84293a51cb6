/*
 * Adds a placeholder issue entry for each monitor mapped to each resource of each composite
 * application, and stores the per-type issue lists back as JSON. Migrate reads all application
 * ids. For each one it loads the resource mapping rows, decoding the four JSON issue columns into
 * CompApp_Resource, and then loads that application's general, data and watch monitors. For each
 * resource and monitor pair it checks a mapping table; on a hit it appends a MonitorIssues entry
 * to the matching list, and UpdateCAResourceIssues writes all four lists back over its own
 * connection. A final state update runs once after all applications.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Xml.Serialization;

public class Mapping_CA_Resource
    {
        /// <summary>
        /// All reads share one connection, and each SqlDataReader is closed before the next command
        /// runs. SqlClient allows only one open reader per connection unless multiple active result
        /// sets are enabled in the connection string. The mapping checks run once per resource and
        /// monitor pair, so 5 resources and 4 monitors of all kinds cost 20 lookup queries for one
        /// application.
        /// </summary>
        public void Migrate(string _connectionString)
        {
            #region Select Composite Application guids
            // Ids are buffered first so the reader can be closed before the per-application
            // commands reuse the connection.
            List<Guid> appIds = new List<Guid>();
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                try
                {
                    SqlCommand Cmd = new SqlCommand(DBQueries.GetCompositeApplications, connection);
                    connection.Open();                    
                    SqlDataReader dr1 = Cmd.ExecuteReader();
                    
                    if (dr1.HasRows)
                    {
                        while (dr1.Read())
                        {

                            // This is a direct unboxing, so a NULL or non-uniqueidentifier Id
                            // column throws InvalidCastException.
                            appIds.Add((Guid)dr1["Id"]);
                        }
                        dr1.Close();
                        #endregion
                        foreach (Guid appId in appIds)
                        {
                            //get all mapping_CA_resource rows
                            List<CompApp_Resource> compApp_ResourceList = new List<CompApp_Resource>();

                            // Each mapping row of this application becomes one CompApp_Resource.
                            // An application with no mapping rows skips the monitor queries
                            // entirely.
                            SqlCommand cmd = new SqlCommand(DBQueries.GetCAResourceMappingsByCAId, connection);
                            cmd.Parameters.AddWithValue("@CompositeApplicationId", appId);

                            SqlDataReader dr = cmd.ExecuteReader();
                            if (dr.HasRows)
                            {
                                while (dr.Read())
                                {
                                    string thresholdStr = string.Empty;
                                    string statusStr = string.Empty;
                                    string dataStr = string.Empty;
                                    string watchStr = string.Empty;
                                    CompApp_Resource obj = new CompApp_Resource();
                                    obj.Id = (Guid)dr["Id"];
                                    obj.CompositeApplicationId = (Guid)dr["CompositeApplicationId"];

                                    // A NULL column becomes null here, so NULL and an empty string
                                    // both end up as a null list below.
                                    thresholdStr = !dr["ThresholdMonitorIssues"].Equals(DBNull.Value) ? (string)dr["ThresholdMonitorIssues"] : null;
                                    statusStr = !dr["StatusMonitorIssues"].Equals(DBNull.Value) ? (string)dr["StatusMonitorIssues"] : null;
                                    dataStr = !dr["DataMonitorIssues"].Equals(DBNull.Value) ? (string)dr["DataMonitorIssues"] : null;
                                    watchStr = !dr["WatchMonitorIssues"].Equals(DBNull.Value) ? (string)dr["WatchMonitorIssues"] : null;

                                    // A list is left null when its column had nothing; the monitor
                                    // loops create it only when a mapped monitor needs it. If
                                    // JsonSerializerHelper throws on bad text, the exception
                                    // leaves Migrate, since only a finally block surrounds this
                                    // code.
                                    if (!string.IsNullOrEmpty(thresholdStr))
                                    {
                                        obj.ThresholdMonitorIssues = JsonSerializerHelper.Deserialize<List<MonitorIssues>>(thresholdStr);
                                    }
                                    else
                                    {
                                        obj.ThresholdMonitorIssues = null;
                                    }

                                    if (!string.IsNullOrEmpty(statusStr))
                                    {
                                        obj.StatusMonitorIssues = JsonSerializerHelper.Deserialize<List<MonitorIssues>>(statusStr);
                                    }
                                    else
                                    {
                                        obj.StatusMonitorIssues = null;
                                    }

                                    if (!string.IsNullOrEmpty(dataStr))
                                    {
                                        obj.DataMonitorIssues = JsonSerializerHelper.Deserialize<List<MonitorIssues>>(dataStr);
                                    }
                                    else
                                    {
                                        obj.DataMonitorIssues = null;
                                    }

                                    if (!string.IsNullOrEmpty(watchStr))
                                    {
                                        obj.WatchMonitorIssues = JsonSerializerHelper.Deserialize<List<MonitorIssues>>(watchStr);
                                    }
                                    else
                                    {
                                        obj.WatchMonitorIssues = null;
                                    }
                                    obj.ResourceId = (Guid)dr["ResourceId"];
                                    compApp_ResourceList.Add(obj);
                                }
                                dr.Close();

                                #region Get list of Monitor id with corresponding monitortype
                                // These monitors keep the type stored in their row. Only Threshold
                                // and Status types add entries below; monitors of other types are
                                // still looked up but add nothing.
                                List<Monitor> monitors = new List<Monitor>();
                                SqlCommand monitorsCmd = new SqlCommand(DBQueries.GetMonitorsByCAId, connection);
                                monitorsCmd.Parameters.AddWithValue("@CompositeApplicationId", appId);
                                SqlDataReader monitorsDataReader = monitorsCmd.ExecuteReader();
                                if (monitorsDataReader.HasRows)
                                {
                                    while (monitorsDataReader.Read())
                                    {
                                        Monitor monitor = new Monitor();
                                        monitor.Id = (Guid)monitorsDataReader["Id"];
                                        // Unboxing straight to the enum only works if the Type
                                        // column comes back as a 32-bit int.
                                        monitor.MonitorType = (MonitorType)monitorsDataReader["Type"];
                                        monitor.Name = (string)monitorsDataReader["Name"];
                                        monitors.Add(monitor);
                                    }
                                }
                                monitorsDataReader.Close();
                                // Data and watch monitors come from separate queries and are
                                // tagged with a fixed type here rather than from a column; each
                                // list then gets its own loop below.
                                List<Monitor> dataMonitors = new List<Monitor>();
                                SqlCommand dataCmd = new SqlCommand(DBQueries.GetDataMonitorsByCAId, connection);
                                dataCmd.Parameters.AddWithValue("@CompositeApplicationId", appId);
                                SqlDataReader dataDataReader = dataCmd.ExecuteReader();
                                if (dataDataReader.HasRows)
                                {
                                    while (dataDataReader.Read())
                                    {
                                        Monitor monitor = new Monitor();
                                        monitor.Id = (Guid)dataDataReader["Id"];
                                        monitor.MonitorType = MonitorType.DataMonitor;
                                        monitor.Name = (string)dataDataReader["Name"];
                                        dataMonitors.Add(monitor);
                                    }
                                }
                                dataDataReader.Close();
                                List<Monitor> watchMonitors = new List<Monitor>();
                                SqlCommand watchCmd = new SqlCommand(DBQueries.GetWatchMonitorsByCAId, connection);
                                watchCmd.Parameters.AddWithValue("@CompositeApplicationId", appId);
                                SqlDataReader watchDataReader = watchCmd.ExecuteReader();
                                if (watchDataReader.HasRows)
                                {
                                    while (watchDataReader.Read())
                                    {
                                        Monitor monitor = new Monitor();
                                        monitor.Id = (Guid)watchDataReader["Id"];
                                        monitor.MonitorType = MonitorType.Watch;
                                        monitor.Name = (string)watchDataReader["Name"];
                                        watchMonitors.Add(monitor);
                                    }
                                }
                                watchDataReader.Close();
                                #endregion
                                #region Update MonitorIssues

                                // Example: a resource mapped to threshold monitor A and data
                                // monitor B ends with A appended to ThresholdMonitorIssues and B
                                // appended to DataMonitorIssues. Each entry has Status
                                // NotProcessed and an empty Issues list. Entries are appended
                                // without checking whether that monitor is already listed, so
                                // running Migrate again adds the same monitors a second time.
                                foreach (CompApp_Resource resource in compApp_ResourceList)
                                {
                                    foreach (Monitor monitor in monitors)
                                    {
                                        bool monitorFound = false;
                                        // Only whether a mapping row exists matters; the row's
                                        // columns are never read.
                                        SqlCommand mapping_MonitorResourceCmd = new SqlCommand(DBQueries.GetMappingMonitorResource, connection);
                                        mapping_MonitorResourceCmd.Parameters.AddWithValue("@MonitorId", monitor.Id);
                                        mapping_MonitorResourceCmd.Parameters.AddWithValue("@ResourceId", resource.ResourceId);
                                        SqlDataReader mapping_MonitorResourceDataReader = mapping_MonitorResourceCmd.ExecuteReader();
                                        if (mapping_MonitorResourceDataReader.HasRows)
                                        {
                                            monitorFound = true;
                                        }
                                        mapping_MonitorResourceDataReader.Close();
                                        if (monitorFound)
                                        {
                                            // A monitor of any other type that is found here adds
                                            // no entry but still triggers the write below.
                                            if (monitor.MonitorType.Equals(MonitorType.Threshold))
                                            {
                                                if (resource.ThresholdMonitorIssues == null)
                                                {
                                                    resource.ThresholdMonitorIssues = new List<MonitorIssues>();
                                                }

                                                resource.ThresholdMonitorIssues.Add(new MonitorIssues() { MonitorName = monitor.Name, Issues = new List<Issue>(), MonitorId = monitor.Id, Status = Status.NotProcessed });
                                            }

                                            if (monitor.MonitorType.Equals(MonitorType.Status))
                                            {
                                                if (resource.StatusMonitorIssues == null)
                                                {
                                                    resource.StatusMonitorIssues = new List<MonitorIssues>();
                                                }

                                                resource.StatusMonitorIssues.Add(new MonitorIssues() { MonitorName = monitor.Name, Issues = new List<Issue>(), MonitorId = monitor.Id, Status = Status.NotProcessed });
                                            }
                                            // Each call rewrites the whole row with the cumulative
                                            // lists, so a resource mapped to three general
                                            // monitors is written three times, and the last write
                                            // holds all three entries.
                                            UpdateCAResourceIssues(resource, _connectionString);
                                        }
                                    }

                                    foreach (Monitor monitor in dataMonitors)
                                    {
                                        bool monitorFound = false;
                                        SqlCommand datamon_mapmonitor_ResourceCmd = new SqlCommand(DBQueries.GetMappingDMResource, connection);
                                        datamon_mapmonitor_ResourceCmd.Parameters.AddWithValue("@DataMonitorId", monitor.Id);
                                        datamon_mapmonitor_ResourceCmd.Parameters.AddWithValue("@ResourceId", resource.ResourceId);
                                        SqlDataReader datamon_mapmonitor_ResourceDataReader = datamon_mapmonitor_ResourceCmd.ExecuteReader();
                                        if (datamon_mapmonitor_ResourceDataReader.HasRows)
                                        {
                                            monitorFound = true;
                                        }
                                        datamon_mapmonitor_ResourceDataReader.Close();
                                        if (monitorFound)
                                        {
                                            if (resource.DataMonitorIssues == null)
                                            {
                                                resource.DataMonitorIssues = new List<MonitorIssues>();
                                            }

                                            resource.DataMonitorIssues.Add(new MonitorIssues() { MonitorName = monitor.Name, Issues = new List<Issue>(), MonitorId = monitor.Id, Status = Status.NotProcessed });
                                        }
                                        // This write sits outside the monitorFound check, so it
                                        // runs for each data monitor even when nothing was
                                        // appended, rewriting the row with unchanged lists.
                                        UpdateCAResourceIssues(resource, _connectionString);
                                    }

                                    foreach (Monitor monitor in watchMonitors)
                                    {
                                        bool monitorFound = false;
                                        SqlCommand watch_mapmonitor_ResourceCmd = new SqlCommand(DBQueries.GetMappingWatchResource, connection);
                                        watch_mapmonitor_ResourceCmd.Parameters.AddWithValue("@WatchId", monitor.Id);
                                        watch_mapmonitor_ResourceCmd.Parameters.AddWithValue("@ResourceId", resource.ResourceId);
                                        SqlDataReader watch_mapmonitor_ResourceDataReader = watch_mapmonitor_ResourceCmd.ExecuteReader();
                                        if (watch_mapmonitor_ResourceDataReader.HasRows)
                                        {
                                            monitorFound = true;
                                        }
                                        watch_mapmonitor_ResourceDataReader.Close();
                                        if (monitorFound)
                                        {
                                            if (resource.WatchMonitorIssues == null)
                                            {
                                                resource.WatchMonitorIssues = new List<MonitorIssues>();
                                            }

                                            resource.WatchMonitorIssues.Add(new MonitorIssues() { MonitorName = monitor.Name, Issues = new List<Issue>(), MonitorId = monitor.Id, Status = Status.NotProcessed });
                                        }
                                        // As in the data loop, one write runs per watch monitor
                                        // per resource, whether or not a mapping was found.
                                        UpdateCAResourceIssues(resource, _connectionString);
                                    }

                                }

                                #endregion
                            }
                            else
                            {
                                // The close inside the branch above is not reached when the
                                // application has no mapping rows, so the reader is closed here
                                // instead.
                                dr.Close();
                            }
                        }
                        #region Update status to 3 (not mapped to any monitor) for N/A monitor status
                        // Takes no parameters and runs once, after every application. It is
                        // reached only when at least one application id was read.
                        SqlCommand naStatus = new SqlCommand(DBQueries.UpdateMonitorState, connection);
                        naStatus.ExecuteNonQuery();
                        #endregion
                    }
                    else
                    {
                        // With no applications nothing is processed, and the state update above is
                        // skipped too.
                        dr1.Close();
                    }
                }
                finally
                {
                    connection.Close();
                }
            }
            


        }
        /// <summary>
        /// Writes the four issue lists of one mapping row, keyed by its Id, through a new
        /// connection opened for each call while Migrate's connection stays open. A null list is
        /// stored as an empty string, which Migrate's read side turns back into null. A non-null
        /// empty list is serialized by JsonSerializerHelper like any other list.
        /// </summary>
        private void UpdateCAResourceIssues(CompApp_Resource resource, string _connectionString)
        {
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                try
                {
                    SqlCommand cmd = new SqlCommand(DBQueries.UpdateMonitorIssues, connection);
                    connection.Open();
                    if (resource.ThresholdMonitorIssues != null)
                    {
                        cmd.Parameters.AddWithValue("@ThresholdMonitorIssues", JsonSerializerHelper.Serialize(resource.ThresholdMonitorIssues));
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@ThresholdMonitorIssues", string.Empty);
                    }

                    if (resource.StatusMonitorIssues != null)
                    {
                        cmd.Parameters.AddWithValue("@StatusMonitorIssues", JsonSerializerHelper.Serialize(resource.StatusMonitorIssues));
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@StatusMonitorIssues", string.Empty);
                    }

                    if (resource.DataMonitorIssues != null)
                    {
                        cmd.Parameters.AddWithValue("@DataMonitorIssues", JsonSerializerHelper.Serialize(resource.DataMonitorIssues));
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@DataMonitorIssues", string.Empty);
                    }

                    if (resource.WatchMonitorIssues != null)
                    {
                        cmd.Parameters.AddWithValue("@WatchMonitorIssues", JsonSerializerHelper.Serialize(resource.WatchMonitorIssues));
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("@WatchMonitorIssues", string.Empty);
                    }
                    // @Id is the mapping row's own Id, not the resource or application id.
                    cmd.Parameters.AddWithValue("@Id", resource.Id);
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    connection.Close();
                }
            }
        }
    }
    /// <summary>
    /// One mapping row between a composite application and a resource. Each list holds one
    /// MonitorIssues per monitor of that kind and is null when its column was NULL or empty.
    /// </summary>
    public class CompApp_Resource
{
public Guid Id { get; set; }
public Guid CompositeApplicationId { get; set; }
public Guid ResourceId { get; set; }
public List<MonitorIssues> ThresholdMonitorIssues { get; set; }
public List<MonitorIssues> StatusMonitorIssues { get; set; }
public List<MonitorIssues> DataMonitorIssues { get; set; }
public List<MonitorIssues> WatchMonitorIssues { get; set; }
}
    /// <summary>
    /// Per-monitor record stored inside the JSON columns. Entries added by Migrate start with
    /// Status NotProcessed and an empty Issues list.
    /// </summary>
    public class MonitorIssues
{
public string MonitorName { get; set; }
public Guid MonitorId { get; set; }
public Status Status { get; set; }
public IList<Issue> Issues { get; set; }
}
    public class Issue
{
/// <summary>
/// With Newtonsoft.Json this converter writes Type as the enum name, such as Warning, instead of
/// its number.
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public IssueType Type { get; set; }
public bool IsComposite { get; set; }
public string CompositeKey { get; set; }
public string CompositeKeyType { get; set; }
public string Information { get; set; }
}
    /// <summary>
    /// A lightweight id, type and name built from query rows; it carries no monitor settings.
    /// </summary>
    public class Monitor
    {
        public Guid Id { get; set; }
        public MonitorType MonitorType { get; set; }
        public string Name { get; set; }
    }
