/// <summary>
/// Named integer codes for the migration. Both Migrate methods cast the database Type column to
/// MonitorType, and Mapping_CA_Resource gives each new issue entry the Status NotProcessed.
/// </summary>
public enum ActivityType

{
    SendEventsToEventHub = 0,
    SendMessagesToQueue = 1,
    SendMessagesToTopic = 2,
    PurgeQueueMessages = 3,
    PurgeQueueDLMessages = 4,
    PurgeSubscriptionMessages = 5,
    PurgeSubscriptionDLMessages = 6,
    ResubmitQueueDLMessages = 7,
    ResubmitSubscriptionDLMessages = 8,
    ResubmitDeleteQueueDLMessages = 9,
    ResubmitDeleteSubscriptionDLMessages = 10,
    ResubmitQueueDLMessagesWithNewId=11,
    ResubmitSubscriptionDLMessagesWithNewId=12,
    ResubmitDeleteQueueDLMessagesWithNewId=13,
    ResubmitDeleteSubscriptionDLMessagesWithNewId=14
}
public enum DataMonitoringStatus

{
    Failure = 0,
    Exception = 1,
    Unknown = 2,
    Success = 3,
    Warning = 4
}
public enum IssueType

{
    Healthy = 0,
    Warning = 1,
    Error = 2
}
public enum MinMessagesOperator

{
    LessThan = 0,
    Equal = 1,
    GreaterThan = 2
}
public enum MonitorType

{
    /// <summary>
    /// Numbering starts at 1, so a zero Type value from the database casts to an unnamed
    /// MonitorType and matches none of the type checks in either Migrate.
    /// </summary>
    Threshold = 1,
    Status = 2,
    DataMonitor = 3,
    Watch = 4
}
public enum Status

{
    Healthy = 0,
    Warning = 1,
    Error = 2,
    NotMapped = 3,
    NotProcessed = 4
}
