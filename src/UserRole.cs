/*
 * Rewrites role permission JSON in the Roles table into the NewUserConfig shape. Migrate first
 * overwrites role 3 with a fixed full-permission config through updateNormalUserConfig. It then
 * reads every role outside Ids 1 to 3, maps each parsed OldUserConfig to a NewUserConfig, and
 * writes the results back on the same connection. All rows are read and mapped before any update
 * runs, so a JSON parse error stops the pass with role 3 already changed and no other role
 * touched.
 */
using System.Data.SqlClient;
using System;
using System.Collections.Generic;

public class UserRole
{
    public void Migrate(string _connectionString)
    {
        // This runs on its own connection before the read below, so role 3 is committed even if
        // the rest of Migrate throws.
        updateNormalUserConfig(_connectionString);
        List<OldUserConfigList> _UserConfigToModifyList = new List<OldUserConfigList>();
        using (SqlConnection conn = new SqlConnection(_connectionString))
        {
            try
            {
                SqlCommand getuserroleCommand = new SqlCommand(DBQueries.GetUserRoles, conn);
                conn.Open();
               
                SqlDataReader reader = getuserroleCommand.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        OldUserConfigList oldUserConfigList = new OldUserConfigList();
                        // The Id column must be an int; any other SQL type makes this cast throw
                        // InvalidCastException.
                        oldUserConfigList.Id =(int)reader["Id"];

                        // A NULL or empty JsonConfig stores a null OldUserConfig, and the role is
                        // then left as it is.
                        if(reader["JsonConfig"]== DBNull.Value || (string) reader["JsonConfig"] == string.Empty)
                        {
                            oldUserConfigList.OldUserConfig = null;
                        }
                        else
                        {
                            string jsonConfig = (string)reader["JsonConfig"];
                            // Extra JSON properties are ignored and missing ones stay null, so
                            // older configs with fewer sections still load.
                            oldUserConfigList.OldUserConfig = JsonSerializerHelper.Deserialize<OldUserConfig>(jsonConfig);
                        }

                        _UserConfigToModifyList.Add(oldUserConfigList);

                    }
                    if (_UserConfigToModifyList.Count>0)
                    {
                        List<NewUserConfigList> _NewUserConfigList = new List<NewUserConfigList>();
                        foreach(OldUserConfigList olduserconfiglist in _UserConfigToModifyList)
                        {
                            if (olduserconfiglist.OldUserConfig == null)
                            {
                                continue;
                            }
                            NewUserConfigList _NewUserConfigListitem = new NewUserConfigList();
                            _NewUserConfigListitem.Id = olduserconfiglist.Id;
                            NewUserConfig _NewUserConfig = new NewUserConfig();

                            // Both flags are forced to false whatever the old config held, so an
                            // old IsAdmin or IsSuperUser of true is not carried over.
                            _NewUserConfig.IsAdmin = false;
                            _NewUserConfig.IsSuperUser = false;
                            // The same list instances are assigned, not copied; that is enough
                            // here because each config is serialized right after and then
                            // discarded.
                            _NewUserConfig.Composite_Application = olduserconfiglist.OldUserConfig.Composite_Application;
                            _NewUserConfig.Allowed_CA = olduserconfiglist.OldUserConfig.Allowed_CA;
                            _NewUserConfig.Operations = olduserconfiglist.OldUserConfig.Operations;
                            _NewUserConfig.Service_Bus = olduserconfiglist.OldUserConfig.Service_Bus;
                            _NewUserConfig.Relays = olduserconfiglist.OldUserConfig.Relays;
                            _NewUserConfig.Event_Hub = olduserconfiglist.OldUserConfig.Event_Hub;
                            _NewUserConfig.Logic_App = olduserconfiglist.OldUserConfig.Logic_App;
                            _NewUserConfig.Azure_Functions = olduserconfiglist.OldUserConfig.Azure_Functions;
                            _NewUserConfig.Governance_Audit = olduserconfiglist.OldUserConfig.Governance_Audit;
                            _NewUserConfig.Activities = olduserconfiglist.OldUserConfig.Activities;
                          
                                // Manage in any of Monitoring, Data_Monitoring or Watch_Monitoring
                                // gives both Read_Only and Manage. A list missing from the old JSON
                                // is null and counts as empty.
                                if (olduserconfiglist.OldUserConfig.Monitoring?.IndexOf("Manage") > -1 || olduserconfiglist.OldUserConfig.Data_Monitoring?.IndexOf("Manage") > -1 || olduserconfiglist.OldUserConfig.Watch_Monitoring?.IndexOf("Manage") > -1)
                                {
                                    // Example: an old Monitoring of ["View_Alert_History"] with a
                                    // Data_Monitoring of ["Manage"] matches the first test and
                                    // gives ["Read_Only", "Manage"].
                                    _NewUserConfig.Monitoring = new List<string>();
                                    _NewUserConfig.Monitoring.Add("Read_Only");
                                    _NewUserConfig.Monitoring.Add("Manage");
                                }
                                else if (olduserconfiglist.OldUserConfig.Monitoring?.IndexOf("View_Alert_History") > -1 || olduserconfiglist.OldUserConfig.Monitoring?.IndexOf("Read_Only") > -1 || olduserconfiglist.OldUserConfig.Data_Monitoring?.IndexOf("Read_Only") > -1 || olduserconfiglist.OldUserConfig.Watch_Monitoring?.IndexOf("Read_Only") > -1)
                                {
                                    // Reached when no list has Manage but Monitoring has
                                    // View_Alert_History or any of the three lists has Read_Only.
                                    // If neither test matches, Monitoring stays null and is
                                    // written as JSON null.
                                    _NewUserConfig.Monitoring = new List<string>();
                                    _NewUserConfig.Monitoring.Add("Read_Only");
                                }
                           
                            _NewUserConfigListitem.NewUserConfig = _NewUserConfig;
                            _NewUserConfigList.Add(_NewUserConfigListitem);
                        }
                        // The reader must be closed before the UPDATE commands run on this
                        // connection, since without multiple active result sets it allows only one
                        // open reader at a time.
                        reader.Close();

                        // One UPDATE runs per role with its own parameters. There is no
                        // transaction, so a failure midway keeps the updates already made.
                        foreach(NewUserConfigList _NewUserConfigListitem in _NewUserConfigList)
                        {
                            SqlCommand updateuserconfigCommand = new SqlCommand(DBQueries.UpdateUserConfig, conn);
                            updateuserconfigCommand.Parameters.AddWithValue("@JsonConfig", JsonSerializerHelper.Serialize(_NewUserConfigListitem.NewUserConfig));
                            updateuserconfigCommand.Parameters.AddWithValue("@Id", _NewUserConfigListitem.Id);
                            updateuserconfigCommand.ExecuteNonQuery();
                        }
                    }
                }
               
            }
            finally
            {
                conn.Close();
            }
        }

    }

    /// <summary>
    /// Builds one fixed config and writes it to role 3: Read_Only and Manage on most sections, View
    /// and Download for Governance_Audit, three Operations rights, and every composite application
    /// allowed.
    /// </summary>
    public void updateNormalUserConfig(string _connectionString)
    {
       List<Guid> _CAGuidList = new List<Guid>();
       
        NewUserConfig _NewUserConfig = new NewUserConfig();
        _NewUserConfig.Activities = new List<string>();
        _NewUserConfig.Allowed_CA=new List<string>();
        _NewUserConfig.Azure_Functions = new List<string>();
        _NewUserConfig.Composite_Application = new List<string>();
        _NewUserConfig.Event_Hub = new List<string>();
        _NewUserConfig.Governance_Audit = new List<string>();
        _NewUserConfig.Logic_App = new List<string>();
        _NewUserConfig.Monitoring = new List<string>();
        _NewUserConfig.Operations = new List<string>();
        _NewUserConfig.Relays = new List<string>();
        _NewUserConfig.Service_Bus = new List<string>();

        _NewUserConfig.Activities.Add("Read_Only");
        _NewUserConfig.Activities.Add("Manage");
        _NewUserConfig.Azure_Functions.Add("Read_Only");
        _NewUserConfig.Azure_Functions.Add("Manage");
        _NewUserConfig.Composite_Application.Add("Read_Only");
        _NewUserConfig.Composite_Application.Add("Manage");
        _NewUserConfig.Event_Hub.Add("Read_Only");
        _NewUserConfig.Event_Hub.Add("Manage");
        _NewUserConfig.Governance_Audit.Add("View");
        _NewUserConfig.Governance_Audit.Add("Download");
        _NewUserConfig.Logic_App.Add("Read_Only");
        _NewUserConfig.Logic_App.Add("Manage");
        _NewUserConfig.Relays.Add("Read_Only");
        _NewUserConfig.Relays.Add("Manage");
        _NewUserConfig.Service_Bus.Add("Read_Only");
        _NewUserConfig.Service_Bus.Add("Manage");
        _NewUserConfig.Monitoring.Add("Read_Only");
        _NewUserConfig.Monitoring.Add("Manage");
        // Operations uses its own right names rather than Read_Only and Manage.
        _NewUserConfig.Operations.Add("Retrieve_Message");
        _NewUserConfig.Operations.Add("Access_Message_Content");
        _NewUserConfig.Operations.Add("Process_Message");

        _NewUserConfig.IsAdmin = false;
        _NewUserConfig.IsSuperUser = false;

        using (SqlConnection conn = new SqlConnection(_connectionString))
        {

            SqlCommand getcaIdCommand = new SqlCommand(DBQueries.GetCompositeApplications, conn);
            
            // There is no try/finally here; the using block still closes the connection if a query
            // throws.
            conn.Open();
            SqlDataReader reader = getcaIdCommand.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // Id must be a uniqueidentifier column, since the value is unboxed straight to
                    // Guid.
                    _CAGuidList.Add((Guid)reader["Id"]);
                }
              
            }
            reader.Close();
            if(_CAGuidList.Count>0)
            {
                foreach (Guid _CAGuid in _CAGuidList)
                {
                    // Guid.ToString writes the 36-character hyphenated form, so Allowed_CA holds
                    // one such string per CompositeApplications row.
                    _NewUserConfig.Allowed_CA.Add(_CAGuid.ToString());
                }
                
            }
            else
            {
                _NewUserConfig.Allowed_CA.Clear();
            }

            SqlCommand updateuserconfigCommand = new SqlCommand(DBQueries.UpdateUserConfig, conn);
            updateuserconfigCommand.Parameters.AddWithValue("@JsonConfig", JsonSerializerHelper.Serialize(_NewUserConfig));
            // Role 3 is overwritten whatever it held before; if no role with Id 3 exists, the
            // UPDATE changes nothing.
            updateuserconfigCommand.Parameters.AddWithValue("@Id", 3);
            updateuserconfigCommand.ExecuteNonQuery();
        }

    }
}
