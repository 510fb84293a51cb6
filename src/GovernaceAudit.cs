/*
 * Converts the processed-by field of two governance audit tables from a user Guid to that user's
 * e-mail address, then drops the Guid column. For each table, Migrate reads every record's Id and
 * ProcessedById and looks up the e-mail with GetUserEmail. It then writes the e-mail to
 * ProcessedBy by Id and finally runs the drop query. HasColumn opens its own connection to check
 * whether GovernanceAudit_Management still has ProcessedById, and only the first table's pass
 * depends on that answer.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
public class GovernaceAudit
{
    /// <summary>
    /// Replaces ProcessedById with the user's e-mail in ProcessedBy, first for
    /// GovernanceAudit_Management and then for GovernanceAudit_Messaging, and drops ProcessedById
    /// from each. Errors are rethrown, so a failure in the first table stops the second from being
    /// migrated. A run after such a failure finds the first table's ProcessedById dropped already,
    /// and goes on with the second table.
    /// </summary>
    public void Migrate(string _connectionString)
    {
        List<OldGAConfiguration> oldGAConfigs = new List<OldGAConfiguration>();
        // The if has no braces, so it governs the whole using block below; any statement placed
        // between the two would separate the block from the check.
        if (HasColumn(_connectionString, "GovernanceAudit_Management", "ProcessedById"))
        using (var connection = new SqlConnection(_connectionString))
        {
            try
            {
                var command = new SqlCommand(DBQueries.GetGAManagementRecords, connection);
                connection.Open();


                var reader = command.ExecuteReader();
                if (reader.HasRows)
                {

                    while (reader.Read())
                    {
                        var OldGAConfiguration = new OldGAConfiguration();
                        // A NULL ProcessedById fails this Guid cast, and the exception ends the
                        // migration before any update or drop in this table.
                        OldGAConfiguration.ProcessedById = (Guid)reader["ProcessedById"];
                        OldGAConfiguration.Id = (Guid)reader["Id"];
                        oldGAConfigs.Add(OldGAConfiguration);
                    }
                    // The reader has to be closed before the e-mail lookups run on the same
                    // connection, because a connection without MARS allows only one open reader.
                    reader.Close();

                    var newGAConfigs = new List<NewGAConfiguration>();
                    foreach (var config in oldGAConfigs)
                    {
                        NewGAConfiguration _new = new NewGAConfiguration();
                        _new.Id = config.Id;
                        
                            // One lookup runs per record, after all records have been read.
                            var command1 = new SqlCommand(DBQueries.GetUserEmail, connection);
                            command1.Parameters.AddWithValue("@Id", config.ProcessedById);
                            var readerUsers = command1.ExecuteReader();
                            if (readerUsers.HasRows)
                            {
                                // If Users has several rows with this Id, the last e-mail read is
                                // kept. If it has none, ProcessedBy is written as NULL.
                                while (readerUsers.Read())
                                {
                                    _new.ProcessedBy = (string)readerUsers["EmailId"];
                                }

                            }
                            readerUsers.Close();
                        
                        newGAConfigs.Add(_new);

                    }

                    foreach (var config in newGAConfigs)
                    {
                        var command1 = new SqlCommand(DBQueries.MigrateGAManagementRecords, connection);
                        // The (object) cast lets ?? choose DBNull.Value. SqlClient treats a
                        // parameter whose value is null as not supplied, so DBNull.Value is what
                        // writes SQL NULL.
                        command1.Parameters.AddWithValue("@ProcessedBy", (object)config.ProcessedBy ?? DBNull.Value);
                        command1.Parameters.AddWithValue("@Id", config.Id);
                        command1.ExecuteNonQuery();

                    }
                    // The column is dropped only after every update. If a step before this fails,
                    // ProcessedById remains and HasColumn lets a later run convert this table
                    // again.
                    var command2 = new SqlCommand(DBQueries.DropGAManagementColumn, connection);
                    command2.ExecuteNonQuery();
                }
                else
                {
                    // With no records, the reader is closed and the column is still dropped.
                    reader.Close();

                    var command2 = new SqlCommand(DBQueries.DropGAManagementColumn, connection);
                    command2.ExecuteNonQuery();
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

        oldGAConfigs = new List<OldGAConfiguration>();
        // This pass runs whether or not the first one did, with no column check of its own, and
        // repeats the same steps against GovernanceAudit_Messaging.
        using (var connection = new SqlConnection(_connectionString))
        {
            try
            {
                var command = new SqlCommand(DBQueries.GetGAMessagingRecords, connection);
                connection.Open();


                var reader = command.ExecuteReader();
                if (reader.HasRows)
                {

                    while (reader.Read())
                    {
                        var OldGAConfiguration = new OldGAConfiguration();
                        OldGAConfiguration.ProcessedById = (Guid)reader["ProcessedById"];
                        OldGAConfiguration.Id = (Guid)reader["Id"];
                        oldGAConfigs.Add(OldGAConfiguration);
                    }
                    reader.Close();

                    var newGAConfigs = new List<NewGAConfiguration>();
                    foreach (var config in oldGAConfigs)
                    {
                        NewGAConfiguration _new = new NewGAConfiguration();
                        _new.Id = config.Id;

                        var command1 = new SqlCommand(DBQueries.GetUserEmail, connection);
                        command1.Parameters.AddWithValue("@Id", config.ProcessedById);
                        var readerUsers = command1.ExecuteReader();
                        if (readerUsers.HasRows)
                        {
                            while (readerUsers.Read())
                            {
                                _new.ProcessedBy = (string)readerUsers["EmailId"];
                            }

                        }
                        readerUsers.Close();

                        newGAConfigs.Add(_new);

                    }

                    foreach (var config in newGAConfigs)
                    {
                        var command1 = new SqlCommand(DBQueries.MigrateGAMessagingRecords, connection);
                        // A user with no e-mail row is written as SQL NULL, as in the first pass.
                        command1.Parameters.AddWithValue("@ProcessedBy", (object)config.ProcessedBy ?? DBNull.Value);
                        command1.Parameters.AddWithValue("@Id", config.Id);
                        command1.ExecuteNonQuery();

                    }
                    // As in the first pass, the drop comes only after all updates have run.
                    var command2 = new SqlCommand(DBQueries.DropGAMessagingColumn, connection);
                    command2.ExecuteNonQuery();
                }
                else
                {
                    // With no records, the Messaging column is still dropped.
                    reader.Close();

                    var command2 = new SqlCommand(DBQueries.DropGAMessagingColumn, connection);
                    command2.ExecuteNonQuery();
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
    }

    /// <summary>
    /// Runs GetColumnCount with the table and column names as parameters on a separate connection
    /// that the using block disposes. The scalar has to come back as an int, and any count above
    /// zero means the column exists.
    /// </summary>
    private bool HasColumn(string _connectionString, string table, string column)
    {
        using (var connection = new SqlConnection(_connectionString))
        {
            var command = new SqlCommand(DBQueries.GetColumnCount, connection);
            command.Parameters.AddWithValue("@Table", table);
            command.Parameters.AddWithValue("@Column", column);
            connection.Open();
            return (int)command.ExecuteScalar() > 0;
        }
    }
    }
    /// <summary>
    /// A record as read: its Id and the user Guid to look up.
    /// </summary>
    public class OldGAConfiguration
    {
        public Guid Id { get; set; }
        public Guid ProcessedById { get; set; }

    }
    /// <summary>
    /// A record as written: its Id and the e-mail found, or null when none was found.
    /// </summary>
    public class NewGAConfiguration
    {
        public Guid Id { get; set; }

        public string ProcessedBy { get; set; }
    }
