/*
 * Keeps a Settings table of per-area upgrade flags and resets data monitor processing, with each
 * method opening its own SqlConnection from the given connection string. SetSettingsValues seeds
 * the flags once. TestIfModuleUpgraded reads one flag and SetTableUpgradeStatus sets one to
 * 'true', and both depend on those seeded rows, since a missing key reads as false and updates
 * nothing.
 */
using System;
using System.Data.SqlClient;

public class Migration
{
    public void SetSettingsValues(string _connectionString)
    {
        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            try
            {
               
                SqlCommand insertModulesToSettingsCommand = new SqlCommand(DBQueries.checkSettingsValues, conn);
                conn.Open();
                SqlDataReader reader = insertModulesToSettingsCommand.ExecuteReader();
                if (!reader.HasRows)
                {
                    // The reader is closed before the INSERT because a connection without multiple
                    // active result sets allows no other command while a reader is open.
                    reader.Close();
                    SqlCommand command = new SqlCommand(DBQueries.insertModulesToSettings, conn);
                    command.ExecuteNonQuery();
                }
                else
                    reader.Close();
                
            }
            finally
            {
                conn.Close();
            }
        }
    }

    public bool TestIfModuleUpgraded(string _connectionString, string keyName)
    {
        bool _isModuleUpgraded = false;
        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            try
            {
                SqlCommand gettableupgradestatusCommand = new SqlCommand(DBQueries.getTableUpgradeStatus, conn);
                gettableupgradestatusCommand.Parameters.AddWithValue("@KeyName", keyName);
                conn.Open();
                SqlDataReader reader = gettableupgradestatusCommand.ExecuteReader();
                // Any row for the key whose KeyValue is exactly 'true', compared case-sensitively,
                // makes the result true; no row, or any other text, leaves it false.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        if (((string)reader["KeyValue"]).Equals("true"))
                        {
                            _isModuleUpgraded= true;
                        }
                    }
                   
                }
                reader.Close();
            }
            finally
            {
                conn.Close();
            }
        }
        return _isModuleUpgraded;
    }

    public void SetTableUpgradeStatus(string _connectionString, string keyName)
    {
        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            try
            {
                SqlCommand settableupgradestatusCommand = new SqlCommand(DBQueries.updateTableUpgradeStatus, conn);
                conn.Open();
                // Adding the parameter after Open is fine, since it only has to be bound before
                // ExecuteNonQuery.
                settableupgradestatusCommand.Parameters.AddWithValue("@KeyName", keyName);
                settableupgradestatusCommand.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }
    }
    public void UpdateDMIsProcessing(string _connectionString)
    {

        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            try
            {
                conn.Open();
                SqlCommand updatedmisprocessing = new SqlCommand(DBQueries.updateDataMonitors, conn);
                // Runs without any check, so each call resets IsProcessing on all rows whatever
                // the upgrade flags say.
                updatedmisprocessing.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }
    }

}
