/*
 * Reads a SQL Server connection string from the console and checks it by opening a connection,
 * asking again until one opens. Once one does, it runs six migration steps in a fixed order,
 * passing the same string to each. Each step is guarded by a named flag.
 * Migration.TestIfModuleUpgraded reads the flag and SetTableUpgradeStatus sets it, so a rerun
 * skips the steps that finished. After the steps, it calls UpdateDMIsProcessing.
 */
using System;
using System.Data.SqlClient;
using Galradex._4_to_2._0_migration;

namespace Galradex._4_to_2._0_migration
{
    /// <summary>
    /// Probes a connection string with no side effects beyond opening and closing one connection.
    /// </summary>
    public class TestConnectionString
    {
        /// <summary>
        /// Returns an empty string when the connection opens and the exception message otherwise,
        /// so an empty result means it is safe to go on.
        /// </summary>
        public static string TestConnectionStringIsValid(string connectionString)

        {
            // The catch covers the SqlConnection constructor as well as Open, so a malformed
            // string and an unreachable server both come back as a message.
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    // The return runs inside the using block, so the probe connection is disposed
                    // before the caller starts migrating.
                    connection.Open();
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any exception type ends up here and is turned into text; nothing is rethrown.
                return ex.Message;
            }
        }
    }
    class Program
    {
        /// <summary>
        /// Set on every prompt and read by every migration call in the same pass.
        /// </summary>
        private static string connectionString;

        static void Main(string[] args)
        {
            // Starting empty means the failure banner is skipped on the first prompt.
            string output = string.Empty;
            // Keeps asking for a connection string until one opens; later failures during
            // migration throw and are not caught here.
            do
            {
                // A non-empty output here can only be the message from the previous failed
                // attempt.
                if (!output.Equals(string.Empty))
                {
                    Console.WriteLine();
                    Console.WriteLine("Migration Failed due to invalid connection string");
                    Console.WriteLine("Exception Details : \n{0}", output);
                    Console.WriteLine();
                }
                Console.WriteLine("Enter the valid connection string");
                connectionString = Console.ReadLine();
                // The loop condition checks this same value, so a string that opens ends the loop
                // after its pass finishes.
                output = TestConnectionString.TestConnectionStringIsValid(connectionString);

                if (output.Equals(string.Empty))
                {
                    // These objects are built only in a pass whose string opened, and that is the
                    // last pass of the loop.
                    Monitors monitor = new Monitors();
                    DataMonitorResult dataMonitorResult = new DataMonitorResult();
                    Activities activities = new Activities();
                    GovernaceAudit governaceAudit = new GovernaceAudit();
                    Mapping_CA_Resource mappingCaResource = new Mapping_CA_Resource();
                    UserRole userRole = new UserRole();
                    Migration migration = new Migration();
                    // Seeds the upgrade-flag settings that each TestIfModuleUpgraded check below
                    // reads.
                    migration.SetSettingsValues(connectionString);
                    // Each step sets its flag only after Migrate returns, so a step that throws
                    // runs again from the start next time. That matters for Mapping_CA_Resource,
                    // which appends to existing lists.
                    if (!migration.TestIfModuleUpgraded(connectionString, "isMonitorsUpgraded"))
                    {
                        Console.WriteLine();
                        Console.WriteLine("Monitors migration initiated");
                        // If Migrate throws, the exception leaves Main with isMonitorsUpgraded
                        // still unset.
                        monitor.Migrate(connectionString);
                        migration.SetTableUpgradeStatus(connectionString, "isMonitorsUpgraded");
                        Console.WriteLine("Monitors migration Successful");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Monitors migrated already");
                    }

                    // The flag name is given twice per step, once to the check and once to the
                    // setter. If the two spellings differ, that step runs again on every start.
                    if (!migration.TestIfModuleUpgraded(connectionString, "isDMResultsUpgraded"))
                    {
                        Console.WriteLine();
                        Console.WriteLine("Datamonitor results migration initiated");
                        dataMonitorResult.Migrate(connectionString);
                        migration.SetTableUpgradeStatus(connectionString, "isDMResultsUpgraded");
                        Console.WriteLine("Datamonitor results migration Successful");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Datamonitor results migrated already");
                    }


                    // The steps run one after another with no transaction around them. A failure
                    // after this point leaves Monitors and data monitor results already marked
                    // done.
                    if (!migration.TestIfModuleUpgraded(connectionString, "isActivitiesUpgraded"))
                    {
                        Console.WriteLine();
                        Console.WriteLine("Activities migration initiated");
                        activities.Migrate(connectionString);
                        migration.SetTableUpgradeStatus(connectionString, "isActivitiesUpgraded");
                        Console.WriteLine("Activities migration Successful");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Activities migrated already");
                    }


                    // The guard and the setter here use the same key, isGAUpgraded.
                    if (!migration.TestIfModuleUpgraded(connectionString, "isGAUpgraded"))
                    {
                        Console.WriteLine();
                        Console.WriteLine("Governance and Audit  migration initiated");
                        governaceAudit.Migrate(connectionString);
                        migration.SetTableUpgradeStatus(connectionString, "isGAUpgraded");
                        Console.WriteLine("Governance and Audit migration Successful");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Governance and Audit migrated already");
                    }

                    // Runs after the earlier steps that rewrite monitor data, and before user
                    // roles.
                    if (!migration.TestIfModuleUpgraded(connectionString, "isMapping_CA_ResourceUpgraded"))
                    {
                        Console.WriteLine();
                        Console.WriteLine("Mapping_CA_Resource  migration initiated");
                        mappingCaResource.Migrate(connectionString);
                        migration.SetTableUpgradeStatus(connectionString, "isMapping_CA_ResourceUpgraded");
                        Console.WriteLine("Mapping_CA_Resource migration Successful");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("Mapping_CA_Resource migrated already");
                    }
                    // Skipped steps print "migrated already" and the sequence continues, so only
                    // unset flags cost any work.
                    if (!migration.TestIfModuleUpgraded(connectionString, "isUserRoleUpgraded"))
                    {
                        Console.WriteLine();
                        Console.WriteLine("User Roles  migration initiated");
                        userRole.Migrate(connectionString);
                        migration.SetTableUpgradeStatus(connectionString, "isUserRoleUpgraded");
                        Console.WriteLine("User Roles migration Successful");
                    }
                    else
                    {
                        Console.WriteLine();
                        Console.WriteLine("User Roles migrated already");
                    }


                    // Runs on every successful pass once the data monitor results flag is set, not
                    // only in the pass that set it.
                    if (migration.TestIfModuleUpgraded(connectionString, "isDMResultsUpgraded"))
                    {
                        // This blank line and the call after it are reached only when the flag
                        // read just above is set.
                        Console.WriteLine();
                        migration.UpdateDMIsProcessing(connectionString);
                    }

                    Console.WriteLine();
                    // Printed only when no step threw. It prints even if every step was skipped as
                    // already migrated.
                    Console.WriteLine("Renvevio Migration successful to 2.0");
                }
            } while (!output.Equals(string.Empty));
            // Reached only after a pass whose connection opened and whose steps all returned. It
            // holds the console open until a key is pressed.
            Console.ReadKey();
        }
    }
}
