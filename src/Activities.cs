/*
 * Converts stored activity configurations from a JSON shape where SourceResourceId and
 * DestinationResourceId hold Azure resource id strings to a new shape. In the new shape those
 * strings move to SourceAzureId and DestinationAzureId, and the ResourceId fields hold Guids of
 * matching resource rows. Migrate reads each table's rows into OldConfigurations, maps them
 * through mapConfiguration into NewConfigurations, fills in the Guids with one lookup query per
 * id, and writes the serialized JSON back by row Id. Reads, lookups and writes run in that order
 * on one connection per table. OldConfig and NewConfig are the two JSON shapes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Data.SqlClient;

public class Activities
    {
        /// <summary>
        /// These properties match NewConfig one for one; Migrate reads and writes none of them and
        /// works only through OldConfig and NewConfig.
        /// </summary>
        public ActivityType Type { get; set; }
        public Guid SourceResourceId { get; set; }
        public Guid DestinationResourceId { get; set; }
        public String SourceAzureId { get; set; }
        public String DestinationAzureId { get; set; }
        public int? MessageCount { get; set; }
        public bool RunImmediately { get; set; }
        public string SubscriptionName { get; set; }
        public string DeadLetterReason { get; set; }
        public DateTime? MessageEnqueuedDateTime { get; set; }
        public DateTime? StartDateTime { get; set; }
        public IList<String> ScheduledDays { get; set; }
        public int? OccurrenceCount { get; set; }
        public int RunCount { get; set; }
    public DateTime? EndByDate { get; set; }

    /// <summary>
    /// Rewrites every stored activity configuration in two passes, first the Activityconfigurations
    /// table and then the Activities table, using the same mapping and lookups for both. Each pass
    /// opens its own connection. Errors are rethrown, so a failure in the first pass stops the
    /// second, and a run after a failure converts only the rows still in the old shape.
    /// </summary>
    public void Migrate(string _connectionString)
    {
        
       
        // Rows are collected in full before any lookup runs, because the lookups and updates need
        // the connection that this reader holds until it is closed.
        List <OldConfigurations> oldConfigs = new List<OldConfigurations>();
        using (var connection = new SqlConnection(_connectionString))
        {
            // Any exception ends this pass and is rethrown. Rows already updated stay updated, and
            // the rest keep their old JSON.
            try
            {
                var command = new SqlCommand(DBQueries.GetActivityConfigurations, connection);
                connection.Open();
               
                var reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    
                    while (reader.Read())
                    {
                        var oldConfiguration = new OldConfigurations();
                        // A NULL Configuration value fails this cast with an InvalidCastException,
                        // and text that is not a JSON object fails JObject.Parse; either one ends
                        // the pass.
                        var config = (string)reader["Configuration"];
                        // A row that an earlier, failed run converted has SourceAzureId already,
                        // and is left as it is.
                        if (Newtonsoft.Json.Linq.JObject.Parse(config).ContainsKey("SourceAzureId"))
                        {
                            continue;
                        }
                        // OldConfig types SourceResourceId and DestinationResourceId as strings,
                        // so the stored Azure id text lands in them.
                        oldConfiguration.activityConfiguration = JsonSerializerHelper.Deserialize<OldConfig>(config);
                        oldConfiguration.Id = (Guid)reader["Id"];
                        oldConfigs.Add(oldConfiguration);
                    }
                    // A SqlConnection without MARS allows only one open data reader, so this
                    // reader must be closed before the lookup commands below run on the same
                    // connection.
                    reader.Close();

                    var newConfigs = new List<NewConfigurations>();
                    foreach (var config in oldConfigs)
                    {
                        NewConfigurations _new = new NewConfigurations();
                        _new.Id = config.Id;
                        // The old id strings are kept here for the lookups. mapConfiguration
                        // copies them to the AzureId fields and sets both Guid fields to
                        // Guid.Empty, and the lookups then overwrite those Guids. Example:
                        // SourceResourceId "A" becomes SourceAzureId "A" with SourceResourceId
                        // Guid.Empty until a resource row matches "A".
                        var _SourceResourceId = config.activityConfiguration.SourceResourceId;
                        var _DestinationResourceId = config.activityConfiguration.DestinationResourceId;
                        _new.activityConfiguration = mapConfiguration(config.activityConfiguration);
                        // A null id skips the lookup, so SourceResourceId stays Guid.Empty and
                        // SourceAzureId stays null.
                        if (_SourceResourceId != null)
                        {
                            var command1 = new SqlCommand(DBQueries.GetResourceByAzureResourceId, connection);
                            command1.Parameters.AddWithValue("@AzureResourceId", _SourceResourceId);
                            var readerResources = command1.ExecuteReader();
                            // With no matching resource, Guid.Empty stays in place; with several
                            // matches, each Read overwrites the field, so the last row's Id is
                            // kept.
                            if (readerResources.HasRows)
                            {
                                while (readerResources.Read())
                                {
                                    _new.activityConfiguration.SourceResourceId = (Guid)readerResources["Id"];
                                }

                            }
                            readerResources.Close();
                        }
                        // Same lookup for the destination id, with the same handling of no match
                        // and several matches.
                        if (_DestinationResourceId != null)
                        {
                            var command1 = new SqlCommand(DBQueries.GetResourceByAzureResourceId, connection);
                            command1.Parameters.AddWithValue("@AzureResourceId", _DestinationResourceId);
                            var readerResources = command1.ExecuteReader();
                            if (readerResources.HasRows)
                            {
                                while (readerResources.Read())
                                {
                                    _new.activityConfiguration.DestinationResourceId = (Guid)readerResources["Id"];
                                }

                            }
                            readerResources.Close();

                        }
                        newConfigs.Add(_new);
                       
                    }

                    // Updates start only after every lookup has finished, with one command per row
                    // and no transaction around the loop.
                    foreach (var config in newConfigs)
                    {
                        var command1 = new SqlCommand(DBQueries.MigrateActivityConfigurations, connection);
                        // The whole Configuration text is replaced by the serialized NewConfig, so
                        // JSON properties that OldConfig does not declare are not carried into the
                        // new text.
                        command1.Parameters.AddWithValue("@Configuration", JsonSerializerHelper.Serialize(config.activityConfiguration, Newtonsoft.Json.Formatting.None));
                        command1.Parameters.AddWithValue("@Id", config.Id);
                        command1.ExecuteNonQuery();
                        
                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }


        // The list is reset so that rows read from the first table are not written again to the
        // Activities table.
        oldConfigs = new List<OldConfigurations>();
        using (var connection = new SqlConnection(_connectionString))
        {
            try
            {
                // This pass repeats the first one step for step against the Activities table,
                // through GetActivities and MigrateActivities; a change to the conversion has to
                // be made in both passes.
                var command = new SqlCommand(DBQueries.GetActivities, connection);
                connection.Open();

                var reader = command.ExecuteReader();
                if (reader.HasRows)
                {

                    while (reader.Read())
                    {
                        var oldConfiguration = new OldConfigurations();
                        var config = (string)reader["Configuration"];
                        if (Newtonsoft.Json.Linq.JObject.Parse(config).ContainsKey("SourceAzureId"))
                        {
                            continue;
                        }
                        oldConfiguration.activityConfiguration = JsonSerializerHelper.Deserialize<OldConfig>(config);
                        oldConfiguration.Id = (Guid)reader["Id"];
                        oldConfigs.Add(oldConfiguration);
                    }
                    reader.Close();

                    var newConfigs = new List<NewConfigurations>();
                    foreach (var config in oldConfigs)
                    {
                        NewConfigurations _new = new NewConfigurations();
                        _new.Id = config.Id;
                        var _SourceResourceId = config.activityConfiguration.SourceResourceId;
                        var _DestinationResourceId = config.activityConfiguration.DestinationResourceId;
                        _new.activityConfiguration = mapConfiguration(config.activityConfiguration);
                        if (_SourceResourceId != null)
                        {
                            var command1 = new SqlCommand(DBQueries.GetResourceByAzureResourceId, connection);
                            command1.Parameters.AddWithValue("@AzureResourceId", _SourceResourceId);
                            var readerResources = command1.ExecuteReader();
                            if (readerResources.HasRows)
                            {
                                while (readerResources.Read())
                                {
                                    _new.activityConfiguration.SourceResourceId = (Guid)readerResources["Id"];
                                }

                            }
                            readerResources.Close();
                        }
                        if (_DestinationResourceId != null)
                        {
                            var command1 = new SqlCommand(DBQueries.GetResourceByAzureResourceId, connection);
                            command1.Parameters.AddWithValue("@AzureResourceId", _DestinationResourceId);
                            var readerResources = command1.ExecuteReader();
                            if (readerResources.HasRows)
                            {
                                while (readerResources.Read())
                                {
                                    _new.activityConfiguration.DestinationResourceId = (Guid)readerResources["Id"];
                                }

                            }
                            readerResources.Close();

                        }
                        newConfigs.Add(_new);

                    }

                    foreach (var config in newConfigs)
                    {
                        // Rows are written back through MigrateActivities by the Id read in this
                        // pass, so each update stays in the table it came from.
                        var command1 = new SqlCommand(DBQueries.MigrateActivities, connection);
                        command1.Parameters.AddWithValue("@Configuration", JsonSerializerHelper.Serialize(config.activityConfiguration, Newtonsoft.Json.Formatting.None));
                        command1.Parameters.AddWithValue("@Id", config.Id);
                        command1.ExecuteNonQuery();

                    }
                }
            }
            finally
            {
                connection.Close();
            }
        }


    }

    /// <summary>
    /// Copies every scheduling field unchanged and moves the two id strings into the AzureId
    /// fields; both Guid fields start as Guid.Empty for Migrate's lookups to fill. ScheduledDays is
    /// assigned by reference, so the new object shares the old list. Example: SourceResourceId "A",
    /// DestinationResourceId null, RunCount 3 gives SourceAzureId "A", SourceResourceId Guid.Empty,
    /// DestinationAzureId null, RunCount 3.
    /// </summary>
    private NewConfig mapConfiguration(OldConfig OldConfig)
    {
        return new NewConfig()
        {
            DeadLetterReason = OldConfig.DeadLetterReason,
            DestinationAzureId = OldConfig.DestinationResourceId,
            DestinationResourceId = System.Guid.Empty,
            EndByDate = OldConfig.EndByDate,
            MessageCount = OldConfig.MessageCount,
            MessageEnqueuedDateTime = OldConfig.MessageEnqueuedDateTime,
            OccurrenceCount = OldConfig.OccurrenceCount,
            RunCount = OldConfig.RunCount,
            RunImmediately = OldConfig.RunImmediately,
            ScheduledDays = OldConfig.ScheduledDays,
            SourceAzureId = OldConfig.SourceResourceId,
            SourceResourceId = System.Guid.Empty,
            StartDateTime = OldConfig.StartDateTime,
            SubscriptionName = OldConfig.SubscriptionName,
            Type = OldConfig.Type,
            };

    }

}

/// <summary>
/// Pairs a table row's Id with its converted configuration; the Id selects the row that the update
/// writes.
/// </summary>
public class NewConfigurations
{
    public Guid Id { get; set; }
        public NewConfig activityConfiguration { get; set; }
}

/// <summary>
/// Pairs a table row's Id with its configuration parsed in the old shape.
/// </summary>
public class OldConfigurations
    {
        public Guid Id { get; set; }

        public OldConfig activityConfiguration { get; set; }

    }

    /// <summary>
    /// The old JSON shape; its property names are the keys read from the stored text.
    /// </summary>
    public class OldConfig
    {
        
        public ActivityType Type { get; set; }
        public String SourceResourceId { get; set; }
        public String DestinationResourceId { get; set; }
        public int? MessageCount { get; set; }
        public bool RunImmediately { get; set; }
        public string SubscriptionName { get; set; }
        public string DeadLetterReason { get; set; }
        public DateTime? MessageEnqueuedDateTime { get; set; }
        public DateTime? StartDateTime { get; set; }
        public IList<String> ScheduledDays { get; set; }
        public int? OccurrenceCount { get; set; }
        public int RunCount { get; set; }
        public DateTime? EndByDate { get; set; }

    }
    /// <summary>
    /// The new JSON shape; its serialized property names become the stored keys. SourceAzureId is
    /// the key Migrate checks to skip converted rows, so renaming it would stop that check from
    /// matching.
    /// </summary>
    public class NewConfig
    {
        public ActivityType Type
        {
            get; set;
        }
        public Guid SourceResourceId { get; set; }
        public Guid DestinationResourceId { get; set; }
        public String SourceAzureId { get; set; }
        public String DestinationAzureId { get; set; }
        public int? MessageCount { get; set; }
        public bool RunImmediately { get; set; }
        public string SubscriptionName { get; set; }
        public string DeadLetterReason { get; set; }
        public DateTime? MessageEnqueuedDateTime { get; set; }
        public DateTime? StartDateTime { get; set; }
        public IList<String> ScheduledDays { get; set; }
        public int? OccurrenceCount { get; set; }
        public int RunCount { get; set; }
        public DateTime? EndByDate { get; set; }
    }
