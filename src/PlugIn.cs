/*
 * Configures Windows Azure Diagnostics for the running role instance from a set of static buffer
 * quotas and transfer periods. ConfigureAzureDiagnostics reads a storage connection string from
 * role configuration, loads the instance's current diagnostic configuration, applies the quotas,
 * periods, level filters and event log sources, adds performance counters, and writes the result
 * back. The counter list comes from GetPerformanceCounterItems, and AddPerformanceCounters keeps
 * only the entries whose PollingInterval is not negative. The static values are read only when
 * ConfigureAzureDiagnostics runs, so the properties must be set before that call.
 */
using System;
using System.Collections.Generic;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.ServiceRuntime;
using Diagnostics = Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.Diagnostics.Management;

namespace WADConfigureWebRole
{
    public class PlugIn
    {
        /// <summary>
        /// Holds the name of a role configuration setting, not a connection string;
        /// ConfigureAzureDiagnostics looks the real string up by this name.
        /// </summary>
        static string _wadConnectionString = "Microsoft.WindowsAzure.Plugins.Diagnostics.ConnectionString";
        /// <summary>
        /// Buffer quotas in megabytes, one per diagnostic buffer, copied onto the matching
        /// BufferQuotaInMB when the configuration is applied.
        /// </summary>
        static int _directoriesBufferQuotaInMB = 512;
        static int _diagnosticInfrastructureLogsBufferQuotaInMB = 10;
        static int _logsBufferQuotaInMB = 10;
        static int _windowsEventLogBufferQuotaInMB = 10;
        static int _performanceCountersBufferQuotaInMB = 30;
        /// <summary>
        /// Transfer periods in minutes, passed to TimeSpan.FromMinutes; 1 gives one minute and 0.5
        /// would give 30 seconds.
        /// </summary>
        static double _directoriesScheduledTransferPeriod = 1;
        static double _diagnosticInfrastructureLogsScheduledTransferPeriod = 1;
        static double _logsScheduledTransferPeriod = 1;
        static double _windowsEventLogScheduledTransferPeriod = 1;
        static double _performanceCountersScheduledTransferPeriod = 1;

        // Triggered PerfMon Counters
        public const string ProcessorCounterName = @"\Processor(_Total)\% Processor Time";
        /// <summary>
        /// Friendly names travel on PerformanceCounterItem only; AddPerformanceCounters sends just
        /// CounterName and SampleRate to the diagnostic configuration.
        /// </summary>
        public const string ProcessorFriendlyName = @"PercentProcessorTime";
        public const string ApplicationsTotalRequestsPerSecName = @"\ASP.NET Applications(__Total__)\Requests/Sec";
        public const string ApplicationsTotalRequestsPerSecFriendlyName = @"ApplicationsTotalRequestsPerSec";
        public const string RequestsRejectedName = @"\ASP.NET\Requests Rejected";
        public const string RequestsRejectedFriendlyName = @"RequestsRejected";
        public const string RequestWaitTimeName = @"\ASP.NET\Request Wait Time";
        public const string RequestWaitTimeFriendlyName = @"RequestWaitTime";

        // Non-triggered PerfMon Counters
        public const string MemoryAvailableMbytesName = @"\Memory\Available Mbytes";
        public const string MemoryAvailableMbytesFriendlyName = @"MemoryAvailableMbytes";
        public const string ConnectionsEstablishedName = @"\TCPv4\Connections Established";
        public const string ConnectionsEstablishedFriendlyName = @"ConnectionsEstablished";
        /// <summary>
        /// The (*) instance selects every network interface instance rather than a single adapter.
        /// </summary>
        public const string NetworkBytesReceivedPerSecondName = @"\Network Interface(*)\Bytes Received/sec";
        public const string NetworkBytesReceivedPerSecondFriendlyName = @"NetworkBytesReceivedPerSecond";
        public const string NetworkBytesSentPerSecondName = @"\Network Interface(*)\Bytes Sent/sec";
        public const string NetworkBytesSentPerSecondFriendlyName = @"NetworkBytesSentPerSecond";

        /// <summary>
        /// Changing this makes ConfigureAzureDiagnostics read a different configuration setting; it
        /// has no effect after that method has run.
        /// </summary>
        public static string WADConnectionString
        {
            get { return _wadConnectionString; }
            set { _wadConnectionString = value; }
        }

        public static int DirectoriesBufferQuotaInMB
        {
            get { return _directoriesBufferQuotaInMB; }
            set { _directoriesBufferQuotaInMB = value; }
        }

        public static int DiagnosticInfrastructureLogsBufferQuotaInMB
        {
            get { return _diagnosticInfrastructureLogsBufferQuotaInMB; }
            set { _diagnosticInfrastructureLogsBufferQuotaInMB = value; }
        }

        public static int LogsBufferQuotaInMB
        {
            get { return _logsBufferQuotaInMB; }
            set { _logsBufferQuotaInMB = value; }
        }

        public static int WindowsEventLogBufferQuotaInMB
        {
            get { return _windowsEventLogBufferQuotaInMB; }
            set { _windowsEventLogBufferQuotaInMB = value; }
        }

        public static int PerformanceCountersBufferQuotaInMB
        {
            get { return _performanceCountersBufferQuotaInMB; }
            set { _performanceCountersBufferQuotaInMB = value; }
        }

        public static double DirectoriesScheduledTransferPeriod
        {
            get { return _directoriesScheduledTransferPeriod; }
            set { _directoriesScheduledTransferPeriod = value; }
        }

        public static double DiagnosticInfrastructureLogsScheduledTransferPeriod
        {
            get { return _diagnosticInfrastructureLogsScheduledTransferPeriod; }
            set { _diagnosticInfrastructureLogsScheduledTransferPeriod = value; }
        }

        public static double LogsScheduledTransferPeriod
        {
            get { return _logsScheduledTransferPeriod; }
            set { _logsScheduledTransferPeriod = value; }
        }

        public static double WindowsEventLogScheduledTransferPeriod
        {
            get { return _windowsEventLogScheduledTransferPeriod; }
            set { _windowsEventLogScheduledTransferPeriod = value; }
        }

        public static double PerformanceCountersScheduledTransferPeriod
        {
            get { return _performanceCountersScheduledTransferPeriod; }
            set { _performanceCountersScheduledTransferPeriod = value; }
        }

        /// <summary>
        /// Adds PerformanceCounters to the DiagnosticMonitorConfiguration
        /// </summary>
        private static void AddPerformanceCounters(Microsoft.WindowsAzure.Diagnostics.DiagnosticMonitorConfiguration config)
        {
            // The list is rebuilt on each call, so nothing here depends on earlier calls.
            List<PerformanceCounterItem> myListOfPerfMonCounters = GetPerformanceCounterItems();
            foreach (PerformanceCounterItem perfMonCounter in myListOfPerfMonCounters)
            {
                // Negative PollingInterval excludes a counter. With the list as built, only
                // processor time and requests/sec (PollingInterval 600) pass; the other six carry
                // -1 and are skipped.
                if (perfMonCounter.PollingInterval >= 0)
                {
                    // SampleRate is in seconds, so the processor counter (10) is sampled every 10
                    // seconds and requests/sec (20) every 20 seconds.
                    config.PerformanceCounters.DataSources.Add(new PerformanceCounterConfiguration
                    {
                        CounterSpecifier = perfMonCounter.CounterName,
                        SampleRate = TimeSpan.FromSeconds(perfMonCounter.SampleRate)
                    });
                }
            }
        }

        /// <summary>
        /// Returns a new list of eight items in a fixed order with descending PriorityLevel (100,
        /// 90, 80, 70, then 50 for the last four). Besides CounterName and SampleRate, the fields
        /// here are not read anywhere in this file, and callers receive their own list to change
        /// freely.
        /// </summary>
        public static List<PerformanceCounterItem> GetPerformanceCounterItems()
        {
            List<PerformanceCounterItem> myList = new List<PerformanceCounterItem>();

            // Add Percent Processor Time Monitor
            PerformanceCounterItem perfMonCounter1 = new PerformanceCounterItem
            {
                CounterName = PlugIn.ProcessorCounterName,
                SampleRate = 10,
                FriendlyName = PlugIn.ProcessorFriendlyName,
                IncThreshold = 70,
                DecThreshold = 50,
                PaddingSeconds = 300,
                PriorityLevel = 100,
                PollingInterval = 600
            };
            myList.Add(perfMonCounter1);

            // Add  Requests/Sec
            PerformanceCounterItem perfMonCounter2 = new PerformanceCounterItem
            {
                CounterName = PlugIn.ApplicationsTotalRequestsPerSecName,
                SampleRate = 20,
                FriendlyName = PlugIn.ApplicationsTotalRequestsPerSecFriendlyName,
                IncThreshold = 5,
                DecThreshold = 1,
                PaddingSeconds = 300,
                PriorityLevel = 90,
                PollingInterval = 600
            };
            // PollingInterval 600 puts this counter, with the processor counter, into the
            // diagnostic data sources.
            myList.Add(perfMonCounter2);

            // Add "Requests Rejected" Counters. Threshold is 0.
            PerformanceCounterItem perfMonCounter3 = new PerformanceCounterItem
            {
                CounterName = PlugIn.RequestsRejectedName,
                SampleRate = 20,
                FriendlyName = PlugIn.RequestsRejectedFriendlyName,
                IncThreshold = 0,
                DecThreshold = 5,
                PaddingSeconds = 300,
                PriorityLevel = 80,
                PollingInterval = -1
            };
            // PollingInterval -1 keeps this counter out of the diagnostic data sources, though it
            // is still returned to callers of this method.
            myList.Add(perfMonCounter3);

            // Add "Request Wait Time"
            PerformanceCounterItem perfMonCounter4 = new PerformanceCounterItem
            {
                CounterName = PlugIn.RequestWaitTimeName,
                SampleRate = 20,
                FriendlyName = PlugIn.RequestWaitTimeFriendlyName,
                IncThreshold = 1000,
                DecThreshold = 500,
                PaddingSeconds = 300,
                PriorityLevel = 70,
                PollingInterval = -1
            };
            myList.Add(perfMonCounter4);

            // Add  Memory Available Mbytes
            PerformanceCounterItem perfMonCounter5 = new PerformanceCounterItem
            {
                CounterName = PlugIn.MemoryAvailableMbytesName,
                SampleRate = 20,
                FriendlyName = PlugIn.MemoryAvailableMbytesFriendlyName,
                IncThreshold = -1,
                DecThreshold = -1,
                PaddingSeconds = -1,
                PriorityLevel = 50,
                PollingInterval = -1
            };
            // The last four items share PriorityLevel 50 and use -1 for both thresholds,
            // PaddingSeconds and PollingInterval.
            myList.Add(perfMonCounter5);

            // Added "Connections Established" PerfMon Counter
            PerformanceCounterItem perfMonCounter6 = new PerformanceCounterItem
            {
                CounterName = PlugIn.ConnectionsEstablishedName,
                SampleRate = 20,
                FriendlyName = PlugIn.ConnectionsEstablishedFriendlyName,
                IncThreshold = -1,
                DecThreshold = -1,
                PaddingSeconds = -1,
                PriorityLevel = 50,
                PollingInterval = -1
            };
            myList.Add(perfMonCounter6);

            // Add  Network Bytes Received/sec
            PerformanceCounterItem perfMonCounter7 = new PerformanceCounterItem
            {
                CounterName = PlugIn.NetworkBytesReceivedPerSecondName,
                SampleRate = 20,
                FriendlyName = PlugIn.NetworkBytesReceivedPerSecondFriendlyName,
                IncThreshold = -1,
                DecThreshold = -1,
                PaddingSeconds = -1,
                PriorityLevel = 50,
                PollingInterval = -1
            };
            myList.Add(perfMonCounter7);

            // Add  Network Bytes Sent/sec
            PerformanceCounterItem perfMonCounter8 = new PerformanceCounterItem
            {
                CounterName = PlugIn.NetworkBytesSentPerSecondName,
                SampleRate = 20,
                FriendlyName = PlugIn.NetworkBytesSentPerSecondFriendlyName,
                IncThreshold = -1,
                DecThreshold = -1,
                PaddingSeconds = -1,
                PriorityLevel = 50,
                PollingInterval = -1
            };
            myList.Add(perfMonCounter8);

            return myList;
        }

        /// <summary>
        /// Must run inside a role environment because every input comes from RoleEnvironment. There
        /// is no error handling, so a missing setting or an unparsable connection string ends the
        /// call before any configuration is written.
        /// </summary>
        public static void ConfigureAzureDiagnostics()
        {
            // Get the WAD Connection String
            var cloudStorageAccount =
                CloudStorageAccount.Parse(RoleEnvironment.GetConfigurationSettingValue(_wadConnectionString));

            // Get a RoleInstanceDiagnosticManager for the current role instance
            var diagnosticManager = cloudStorageAccount.CreateRoleInstanceDiagnosticManager(
                RoleEnvironment.DeploymentId,
                RoleEnvironment.CurrentRoleInstance.Role.Name,
                RoleEnvironment.CurrentRoleInstance.Id);

            // Get the current configuration
            var config = diagnosticManager.GetCurrentConfiguration();
            // The diagnostics agent checks for configuration changes every 60 seconds, so an
            // update written below can take up to a minute to be picked up.
            config.ConfigurationChangePollInterval = TimeSpan.FromSeconds(60);

            // Directories
            config.Directories.BufferQuotaInMB = _directoriesBufferQuotaInMB;
            // Each buffer gets its quota first and its transfer period in minutes, converted from
            // the static fields.
            config.Directories.ScheduledTransferPeriod = TimeSpan.FromMinutes(_directoriesScheduledTransferPeriod);

            // Diagnostic infrastructure logs
            config.DiagnosticInfrastructureLogs.BufferQuotaInMB = _diagnosticInfrastructureLogsBufferQuotaInMB;
            config.DiagnosticInfrastructureLogs.ScheduledTransferPeriod = TimeSpan.FromMinutes(_diagnosticInfrastructureLogsScheduledTransferPeriod);
            // Only entries at Warning severity or higher are transferred from this buffer.
            config.DiagnosticInfrastructureLogs.ScheduledTransferLogLevelFilter = Microsoft.WindowsAzure.Diagnostics.LogLevel.Warning;

            // Logs
            config.Logs.BufferQuotaInMB = _logsBufferQuotaInMB;
            config.Logs.ScheduledTransferPeriod = TimeSpan.FromMinutes(_logsScheduledTransferPeriod);
            config.Logs.ScheduledTransferLogLevelFilter = Microsoft.WindowsAzure.Diagnostics.LogLevel.Warning;

            // Add Windows Event Log
            config.WindowsEventLog.BufferQuotaInMB = _windowsEventLogBufferQuotaInMB;
            // The "log!*" form selects every event from the Application log, and the next line
            // does the same for the System log.
            config.WindowsEventLog.DataSources.Add("Application!*");
            config.WindowsEventLog.DataSources.Add("System!*");
            config.WindowsEventLog.ScheduledTransferPeriod = TimeSpan.FromMinutes(_windowsEventLogScheduledTransferPeriod);
            // Event log transfers are narrower than the other logs: only Error severity and above.
            config.WindowsEventLog.ScheduledTransferLogLevelFilter = Microsoft.WindowsAzure.Diagnostics.LogLevel.Error;

            // Add PerformanceCounters            
            config.PerformanceCounters.BufferQuotaInMB = _performanceCountersBufferQuotaInMB;
            // Counters are appended to the data sources already present in the configuration
            // loaded above.
            AddPerformanceCounters(config);
            config.PerformanceCounters.ScheduledTransferPeriod = TimeSpan.FromMinutes(_performanceCountersScheduledTransferPeriod);

            // All changes above exist only on the local config object until this call stores them
            // for the instance.
            diagnosticManager.SetCurrentConfiguration(config);
        }
    }

    /// <summary>
    /// Plain holder for one performance counter's settings, filled by object initializers in
    /// GetPerformanceCounterItems.
    /// </summary>
    public class PerformanceCounterItem
    {
        private string m_counterName;
        /// <summary>
        /// Seconds between samples, as AddPerformanceCounters converts it with
        /// TimeSpan.FromSeconds.
        /// </summary>
        private double m_sampleRate;
        private string m_friendlyName;
        /// <summary>
        /// Its sign decides inclusion: AddPerformanceCounters adds the counter only when this is
        /// zero or more.
        /// </summary>
        private int m_pollingInterval;
        /// <summary>
        /// IncThreshold is usually set above DecThreshold, for example 70 and 50 for processor
        /// time; the unused counters use -1 for both.
        /// </summary>
        private int m_incThreshold;
        private int m_decThreshold;
        private int m_paddingSeconds;
        private int m_priorityLevel;

        public string CounterName
        {
            get { return m_counterName; }
            set { m_counterName = value; }
        }
        public double SampleRate
        {
            get { return m_sampleRate; }
            set { m_sampleRate = value; }
        }
        public string FriendlyName
        {
            get { return m_friendlyName; }
            set { m_friendlyName = value; }
        }
        public int PollingInterval
        {
            get { return m_pollingInterval; }
            set { m_pollingInterval = value; }
        }
        public int IncThreshold
        {
            get { return m_incThreshold; }
            set { m_incThreshold = value; }
        }
        public int DecThreshold
        {
            get { return m_decThreshold; }
            set { m_decThreshold = value; }
        }
        public int PaddingSeconds
        {
            get { return m_paddingSeconds; }
            set { m_paddingSeconds = value; }
        }
        public int PriorityLevel
        {
            get { return m_priorityLevel; }
            set { m_priorityLevel = value; }
        }
    }
}
