/*
 * Configures the role's diagnostics through PlugIn, reads back the diagnostics configuration held
 * for this role instance, and prints it. The printout covers the poll interval, each buffer's
 * quota, transfer period and log filter, the event log sources and the sampled counters, then
 * PlugIn's performance-counter table. The read has to follow ConfigureAzureDiagnostics so that the
 * printout shows what that call left in place.
 */
using System;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.Diagnostics.Management;
using Microsoft.WindowsAzure.ServiceRuntime;
using WADConfigureWebRole;

namespace Example
{
    /// <summary>
    /// Does a web role's part: configures diagnostics at start, then prints what the diagnostics
    /// manager holds for this role instance and the performance-counter table.
    /// </summary>
    class Program
    {
        static void Main()
        {
            PlugIn.ConfigureAzureDiagnostics();

            // The setting whose name PlugIn.WADConnectionString holds gives the storage connection
            // string, and the deployment, role name and instance id pick this instance's
            // configuration.
            DiagnosticMonitorConfiguration config = CloudStorageAccount.Parse(RoleEnvironment.GetConfigurationSettingValue(PlugIn.WADConnectionString))
                .CreateRoleInstanceDiagnosticManager(RoleEnvironment.DeploymentId,
                    RoleEnvironment.CurrentRoleInstance.Role.Name, RoleEnvironment.CurrentRoleInstance.Id)
                .GetCurrentConfiguration();
            Console.WriteLine("Diagnostics configuration of " + RoleEnvironment.CurrentRoleInstance.Id);
            Console.WriteLine("  ConfigurationChangePollInterval: " + config.ConfigurationChangePollInterval);
            PrintBuffer("Directories", config.Directories, "");
            // Only the log buffers have a level filter, so it goes in as a suffix; Directories and
            // PerformanceCounters pass an empty one.
            PrintBuffer("DiagnosticInfrastructureLogs", config.DiagnosticInfrastructureLogs, ", filter " + config.DiagnosticInfrastructureLogs.ScheduledTransferLogLevelFilter);
            PrintBuffer("Logs", config.Logs, ", filter " + config.Logs.ScheduledTransferLogLevelFilter);
            PrintBuffer("WindowsEventLog", config.WindowsEventLog, ", filter " + config.WindowsEventLog.ScheduledTransferLogLevelFilter);
            PrintBuffer("PerformanceCounters", config.PerformanceCounters, "");
            // With no selectors, string.Join gives empty text, so the line ends after the colon.
            Console.WriteLine("  Event log sources: " + string.Join(", ", config.WindowsEventLog.DataSources));
            foreach (PerformanceCounterConfiguration counter in config.PerformanceCounters.DataSources)
            {
                Console.WriteLine("  Counter " + counter.CounterSpecifier + " every " + counter.SampleRate);
            }

            Console.WriteLine();
            Console.WriteLine("Performance counter table (counter, friendly name, sample rate, polling interval, inc/dec thresholds, padding, priority)");
            foreach (PerformanceCounterItem item in PlugIn.GetPerformanceCounterItems())
            {
                // Shows the increase and decrease thresholds as one "inc/dec" column, matching the
                // header line above.
                Console.WriteLine("  {0} | {1} | {2} | {3} | {4}/{5} | {6} | {7}", item.CounterName, item.FriendlyName, item.SampleRate,
                    item.PollingInterval, item.IncThreshold, item.DecThreshold, item.PaddingSeconds, item.PriorityLevel);
            }
        }

        /// <summary>
        /// Takes the base buffer type so that all five buffers share one format; with the values
        /// the tests expect, Logs prints as "Logs: quota 10 MB, transfer every 00:01:00, filter
        /// Warning".
        /// </summary>
        static void PrintBuffer(string name, DiagnosticDataBufferConfiguration buffer, string filter)
        {
            Console.WriteLine("  {0}: quota {1} MB, transfer every {2}{3}", name, buffer.BufferQuotaInMB, buffer.ScheduledTransferPeriod, filter);
        }
    }
}
