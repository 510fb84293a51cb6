/*
 * Rewrites each monitor's stored XML configuration from the old wrapper layout into a standalone
 * threshold or status document. Migrate reads every monitor row and deserializes
 * SerializedConfiguration as a MonitorConfiguration. It then builds a NewConfiguration per row,
 * keeping the Threshold or HealthStatus part according to the Type column. Threshold settings go
 * through MapThreshold, which turns the old namespaced ThresholdMonitor into the new one with a
 * NotificationCount. All rows are read and the reader closed before the updates run on the same
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Xml.Serialization;

    public class Monitors
    {
        public int Migrate(string _connectionString)
        {
            int AffectedRow = 0;
            List<OldConfiguration> oldConfiguration = new List<OldConfiguration>();
            #region Collect details from Database
            using (SqlConnection connection = new SqlConnection(_connectionString))
            {
                try
                {
                    SqlCommand Cmd = new SqlCommand(DBQueries.GetMonitors, connection);
                    connection.Open();
                    SqlDataReader dr = Cmd.ExecuteReader();
                    if (dr.HasRows)
                    {

                        while (dr.Read())
                        {
                            OldConfiguration old = new OldConfiguration();

                            // Rows with no configuration, NULL or empty, get a null
                            // MonitorConfiguration and are left as they are below.
                            if ((dr["SerializedConfiguration"] == DBNull.Value) || (string)dr["SerializedConfiguration"] == string.Empty)
                            {
                                old.MonitorConfiguration = null;
                            }
                            else
                            {

                                // XmlSerializer expects a MonitorConfiguration root element. Text
                                // already in the standalone layout, or in any other shape, makes
                                // Deserialize throw InvalidOperationException. Because no update
                                // has run yet, that ends the run with nothing written.
                                XmlSerializer xs = new XmlSerializer(typeof(MonitorConfiguration));
                                using (TextReader reader = new StringReader((string)dr["SerializedConfiguration"]))
                                {

                                    old.MonitorConfiguration = (MonitorConfiguration)xs.Deserialize(reader);
                                }
                            }
                            old.Id = (Guid)dr["Id"];
                            // Unboxing straight to the enum requires the Type column to come back
                            // as a 32-bit int.
                            old.Type = (MonitorType)dr["Type"];
                            oldConfiguration.Add(old);
                        }
                        dr.Close();
                        List<NewConfiguration> newConfigurations = new List<NewConfiguration>();
                        foreach (OldConfiguration old in oldConfiguration)
                        {
                            // Rows without a configuration get no update statement at all.
                            if (old.MonitorConfiguration == null)
                            {
                                continue;
                            }
                            NewConfiguration newConfiguration = new NewConfiguration();
                            newConfiguration.Type = old.Type;
                            newConfiguration.Id = old.Id;
                            newConfiguration.StatusMonitor = null;
                            newConfiguration.ThresholdMonitor = null;
                            // Example: a Type 1 row whose XML holds both Threshold and
                            // HealthStatus keeps only Threshold, now with NotificationCount 0. A
                            // Type 2 row keeps only HealthStatus. Any other type keeps neither, so
                            // both parts stay null.
                            if (old.Type.Equals(MonitorType.Threshold))
                            {
                                newConfiguration.ThresholdMonitor = MapThreshold(old.MonitorConfiguration.Threshold, 0);
                            }
                            else if (old.Type.Equals(MonitorType.Status))
                            {
                                // The StatusMonitor object is reused unchanged, because both
                                // layouts share that class.
                                newConfiguration.StatusMonitor = old.MonitorConfiguration.HealthStatus;
                            }
                            newConfigurations.Add(newConfiguration);
                        }

                        foreach (NewConfiguration newConfiguration in newConfigurations)
                        {
                            // Stays empty for types other than Threshold and Status, so their
                            // SerializedConfiguration is overwritten with an empty string.
                            string xml = string.Empty;
                            SqlCommand updateCmd = new SqlCommand(DBQueries.MigrateMonitors, connection);
                            if (newConfiguration.Type.Equals(MonitorType.Threshold))
                            {
                                // The root element becomes ThresholdMonitor instead of
                                // MonitorConfiguration, which is the layout change. Because this
                                // is a StringWriter, the XML declaration names utf-16 as its
                                // encoding.
                                System.IO.StringWriter writer = new System.IO.StringWriter();
                                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ThresholdMonitor));
                                serializer.Serialize(writer, newConfiguration.ThresholdMonitor);
                                xml = writer.ToString();
                                writer.Close();
                            }

                            if (newConfiguration.Type.Equals(MonitorType.Status))
                            {
                                System.IO.StringWriter writer = new System.IO.StringWriter();
                                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(StatusMonitor));
                                serializer.Serialize(writer, newConfiguration.StatusMonitor);
                                xml = writer.ToString();
                                writer.Close();
                            }
                            updateCmd.Parameters.AddWithValue("@SerializedConfiguration", xml);
                            updateCmd.Parameters.AddWithValue("@Id", newConfiguration.Id);
                            // One UPDATE runs per converted monitor, with no transaction, so an
                            // exception midway leaves the earlier rows already in the new layout.
                            updateCmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        return AffectedRow;
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                finally
                {
                    connection.Close();
                }
            }
            #endregion

            return AffectedRow;
        }

        /// <summary>
        /// Copies each setting field by field and adds NotificationCount, which the old class
        /// lacks; Migrate passes 0. DaysOfWeek is the same list instance, not a copy. Threshold
        /// must be non-null, so a Threshold-type row whose XML lacks that element fails here.
        /// </summary>
        private ThresholdMonitor MapThreshold(Galradex._4_to_2._0_migration.ThresholdMonitor Threshold, int notificationCount)
        {
            ThresholdMonitor thresholdMonitor = new ThresholdMonitor();
            thresholdMonitor.AlertWaitDurationInMinutes = Threshold.AlertWaitDurationInMinutes;
            thresholdMonitor.ContinuousErrorMaxCount = Threshold.ContinuousErrorMaxCount;
            thresholdMonitor.DaysOfWeek = Threshold.DaysOfWeek;
            thresholdMonitor.EndTime = Threshold.EndTime;
            thresholdMonitor.IsAlertOnCorrection = Threshold.IsAlertOnCorrection;
            thresholdMonitor.IsRestricted = Threshold.IsRestricted;
            thresholdMonitor.StartTime = Threshold.StartTime;
            thresholdMonitor.NotificationCount = notificationCount;
            return thresholdMonitor;
        }
    }
    /// <summary>
    /// The new threshold layout: the old fields plus NotificationCount. Its simple name matches the
    /// namespaced old class, so code here must fully qualify the old one.
    /// </summary>
    public class ThresholdMonitor
    {
        public int NotificationCount { get; set; }

        public int AlertWaitDurationInMinutes { get; set; }

        public int ContinuousErrorMaxCount { get; set; }

        public bool IsAlertOnCorrection { get; set; }

        public bool IsRestricted { get; set; }

        public List<string> DaysOfWeek { get; set; }

        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
    public class StatusMonitor
    {
        public List<string> DaysOfWeek { get; set; }
        public List<string> TimesOfDay { get; set; }
    }

    public class NewConfiguration
    {
        public Guid Id { get; set; }
        public MonitorType Type { get; set; }
        public StatusMonitor StatusMonitor { get; set; }
        public ThresholdMonitor ThresholdMonitor { get; set; }
    }
    /// <summary>
    /// One monitor row as read. Type comes from the Type column, not from the XML.
    /// </summary>
    public class OldConfiguration
    {
        public Guid Id { get; set; }
        public MonitorType Type { get; set; }
        public MonitorConfiguration MonitorConfiguration { get; set; }
    }
    /// <summary>
    /// The old wrapper layout. Migrate keeps only the part that matches the monitor's type.
    /// </summary>
    public class MonitorConfiguration
    {
        public Galradex._4_to_2._0_migration.ThresholdMonitor Threshold { get; set; }
        public StatusMonitor HealthStatus { get; set; }
    }

namespace Galradex._4_to_2._0_migration
{
    /// <summary>
    /// The old threshold layout, without NotificationCount. It is only read, as the Threshold part
    /// of MonitorConfiguration.
    /// </summary>
    public class ThresholdMonitor
    {
        public int AlertWaitDurationInMinutes { get; set; }

        public int ContinuousErrorMaxCount { get; set; }

        public bool IsAlertOnCorrection { get; set; }

        public bool IsRestricted { get; set; }

        public List<string> DaysOfWeek { get; set; }

        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }
}
