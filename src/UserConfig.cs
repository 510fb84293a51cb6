/*
 * Describes the two JSON shapes of a role's permissions stored in Roles.JsonConfig, plus Id-keyed
 * wrappers used while rewriting them. The newer shape drops IsNormalUser, Data_Monitoring and
 * Watch_Monitoring. UserRole.Migrate folds the monitoring lists into Monitoring and carries the
 * other lists over as they are.
 */
using System.Collections.Generic;
public class OldUserConfig
{
    public bool IsAdmin { get; set; }
    public bool IsSuperUser { get; set; }
    public bool IsNormalUser { get; set; }
     /// <summary>
     /// Each list holds permission names such as Read_Only or Manage; a section absent from the
     /// JSON stays null after Json.NET deserializes it.
     /// </summary>
     public List<string> Composite_Application { get; set; }
    public List<string> Allowed_CA { get; set; }
    public List<string> Operations { get; set; }
    public List<string> Monitoring { get; set; }
    public List<string> Data_Monitoring { get; set; }
    public List<string> Service_Bus { get; set; }
    public List<string> Relays { get; set; }
    public List<string> Event_Hub { get; set; }
    public List<string> Logic_App { get; set; }
    public List<string> Azure_Functions { get; set; }
    public List<string> Governance_Audit { get; set; }
    public List<string> Activities { get; set; }
    public List<string> Watch_Monitoring { get; set; }
}

/// <summary>
/// Properties left null are serialized as JSON null, because JsonConvert includes nulls by default.
/// </summary>
public class NewUserConfig
{
    public bool IsAdmin { get; set; }
    public bool IsSuperUser { get; set; }
    public List<string> Composite_Application { get; set; }
    public List<string> Allowed_CA { get; set; }
    public List<string> Operations { get; set; }
    public List<string> Monitoring { get; set; }
    public List<string> Service_Bus { get; set; }
    public List<string> Relays { get; set; }
    public List<string> Event_Hub { get; set; }
    public List<string> Logic_App { get; set; }
    public List<string> Azure_Functions { get; set; }
    public List<string> Governance_Audit { get; set; }
    public List<string> Activities { get; set; }
   
}

/// <summary>
/// Pairs a Roles row Id with its parsed config. OldUserConfig is null when JsonConfig was NULL or
/// empty.
/// </summary>
public class OldUserConfigList
{
    public int Id { get; set; }
    public OldUserConfig OldUserConfig { get; set; }
}

/// <summary>
/// Id is the Roles row that the serialized NewUserConfig is written back to.
/// </summary>
public class NewUserConfigList
{
    public int Id { get; set; }
    public NewUserConfig NewUserConfig { get; set; }
}
