/*
 * Moves each data monitor result's metric settings from the MetricConfiguration XML column into a
 * DataMonitorAlert XML list, which also carries the monitored resource's Azure id and type, and
 * then drops the old column. Migrate reads every result row into OldDMResultConfiguration and
 * deserializes its metric list. It then looks up the resource by ResourceId to build
 * NewDMResultConfiguration, serializes the alerts and writes them back by row Id. All reads finish
 * and the reader closes before the lookups start, and the column is dropped after the update loop.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

public class DataMonitorResult
    {
        /// <summary>
        /// Errors are caught and rethrown to the caller, and the connection is closed in finally.
        /// The column drop is the last statement, so a failure during the updates leaves
        /// MetricConfiguration in place for another run.
        /// </summary>
        public int Migrate(string _connectionString)
        {
            int TotalRows = 0;
            using (var connection = new SqlConnection(_connectionString))
            {
                try
                {
                var command = new SqlCommand(DBQueries.GetDataMonitorResults, connection);
                    connection.Open();

                    var reader = command.ExecuteReader();
                    if (reader.HasRows)
                    {
                        List<OldDMResultConfiguration> OldDMResults = new List<OldDMResultConfiguration>();
                        while (reader.Read())
                        {
                            var oldDMResult = new OldDMResultConfiguration();
                            oldDMResult.Id = (Guid)reader["Id"];
                            // A NULL ResourceId fails this Guid cast and ends the migration before
                            // the column is dropped.
                            oldDMResult.ResourceId = (Guid)(reader["ResourceId"]);
                            // The checks run left to right, so the string cast is reached only for
                            // non-NULL values; a null, NULL or empty value gives a null metric
                            // list.
                            if (reader["MetricConfiguration"] == null || reader["MetricConfiguration"] == DBNull.Value || (string)reader["MetricConfiguration"]==string.Empty)
                            {
                                 oldDMResult.metricsConfiguration = null;
                            }
                            else
                            {
                                // XmlSerializer maps elements to MetricsConfiguration's public
                                // property names, so the stored XML has to use those names to
                                // deserialize.
                                var serializer = new XmlSerializer(typeof(List<MetricsConfiguration>));
                                using (System.IO.TextReader reader1 = new StringReader((string)reader["MetricConfiguration"]))
                                {
                                    oldDMResult.metricsConfiguration = (List<MetricsConfiguration>)serializer.Deserialize(reader1);
                                }
                            }
                            OldDMResults.Add(oldDMResult);
                        }
                        reader.Close();

                        var newDMResults = new List<NewDMResultConfiguration>();
                        foreach (var oldDMResult in OldDMResults)
                        {
                            NewDMResultConfiguration newDMResult = new NewDMResultConfiguration();
                            newDMResult.Id = oldDMResult.Id;
                            newDMResult.dataMonitorAlerts = new List<DataMonitorAlert>();
                        
                                // One lookup runs per result row, and its rows decide how many
                                // alerts the result gets. Example: one matching resource row
                                // yields one alert, none yields an empty list, and two yield two
                                // alerts that share the same metric list.
                                var command1 = new SqlCommand(DBQueries.GetResourceByResourceId, connection);
                                command1.Parameters.AddWithValue("@Id", oldDMResult.ResourceId);
                                var readerResources = command1.ExecuteReader();
                                if (readerResources.HasRows)
                                {
                                while (readerResources.Read())
                                {
                                    // The casts require AzureResourceId to be text and Type to be
                                    // an int; a NULL in either throws and ends the migration.
                                    newDMResult.dataMonitorAlerts.Add(new DataMonitorAlert
                                    {
                                        MetricsConfiguration = oldDMResult.metricsConfiguration,
                                        ResourceId = oldDMResult.ResourceId,
                                        AzureResourceId = (string)readerResources["AzureResourceId"],
                                        ResourceType = (int)readerResources["Type"]
                                    });
                                }
                                }
                                readerResources.Close();

                            newDMResults.Add(newDMResult);

                        }
                        // The alert list is serialized even when it is empty, so a result whose
                        // resource was not found gets an empty list element rather than NULL.
                        foreach (var DRResult in newDMResults)
                        {
                            TextWriter stringWriter = new StringWriter();
                            var serializer = new XmlSerializer(typeof(List<DataMonitorAlert>));
                            serializer.Serialize(stringWriter, DRResult.dataMonitorAlerts);
                            string dmAlert = stringWriter.ToString();
                            stringWriter.Close();
                            var command1 = new SqlCommand(DBQueries.MigrateDataMonitorResults, connection);
                            command1.Parameters.AddWithValue("@DataMonitorAlert", dmAlert);
                            command1.Parameters.AddWithValue("@Id", DRResult.Id);
                            command1.ExecuteNonQuery();

                        }
                            // The old column is dropped only after every update has run.
                            var command2 = new SqlCommand(DBQueries.DropDataMonitorResultsColumn, connection);
                            command2.ExecuteNonQuery();

                    }
                    else
                    {
                        // With no result rows, the reader is closed and the column is still
                        // dropped, so an empty table ends with the same schema.
                        reader.Close();

                        var command2 = new SqlCommand(DBQueries.DropDataMonitorResultsColumn, connection);
                      command2.ExecuteNonQuery();
                        return TotalRows;
                    }

                   
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    connection.Close();
                }
            }
            return TotalRows;
        }
    }
    public class DataMonitorResults
    {
        public Guid Id { get; set; }

        public Guid DataMonitorId { get; set; }

        public string DataMonitorName { get; set; }

        public DataMonitoringStatus Status { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public DateTime MonitoredAt { get; set; }

        public List<DataMonitorAlert> DataMonitorAlert { get; set; }
    }
    /// <summary>
    /// The element type of the XML written to the new column; its public property names become the
    /// XML element names, so renaming one changes the stored format.
    /// </summary>
    public class DataMonitorAlert
    {
        public Guid ResourceId { get; set; }
        public string AzureResourceId { get; set; }
        public List<MetricsConfiguration> MetricsConfiguration { get; set; }

        public int ResourceType { get; set; }
    }

    /// <summary>
    /// Read from the old column and written unchanged inside each alert, so its element names have
    /// to stay the same for both.
    /// </summary>
    public class MetricsConfiguration
    {
        public string MetricName { get; set; }

        public MinMessagesOperator ExpectedOperator { get; set; }

        public int ExpectedWarningCount { get; set; }

        public int ExpectedErrorCount { get; set; }

        public int ActualCount { get; set; }

        public DataMonitoringStatus Status { get; set; }
    }

    /// <summary>
    /// One result row as read: its Id, the resource it monitors, and the parsed metric list, which
    /// may be null.
    /// </summary>
    public class OldDMResultConfiguration
    {
        public Guid ResourceId { get; set; }
        public Guid Id { get; set; }

        public List<MetricsConfiguration> metricsConfiguration { get; set; }
    }
    /// <summary>
    /// One result row as written: its Id and the alerts built from the resource lookup.
    /// </summary>
    public class NewDMResultConfiguration
    {
        public Guid Id { get; set; }

        public List<DataMonitorAlert> dataMonitorAlerts { get; set; }
    }
