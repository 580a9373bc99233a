// Stand-in for the Windows Azure SDK's diagnostics configuration types
// (Microsoft.WindowsAzure.Diagnostics), which no registry here serves: plain data, with only the
// members that PlugIn sets.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Diagnostics
{
    /// <summary>
    /// This stub's LogLevel has only Undefined, Error and Warning; the SDK's LogLevel also has
    /// Critical, Information and Verbose.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// No filter has been set.
        /// </summary>
        Undefined,
        Error,
        Warning
    }

    public class DiagnosticDataBufferConfiguration
    {
        public int BufferQuotaInMB { get; set; }

        public TimeSpan ScheduledTransferPeriod { get; set; }
    }

    public class LogsBufferConfiguration : DiagnosticDataBufferConfiguration
    {
        public LogLevel ScheduledTransferLogLevelFilter { get; set; }
    }

    public class WindowsEventLogBufferConfiguration : LogsBufferConfiguration
    {
        /// <summary>
        /// Event log selectors such as "Application!*".
        /// </summary>
        public List<string> DataSources { get; set; } = new List<string>();
    }

    public class PerformanceCounterConfiguration
    {
        public string CounterSpecifier { get; set; }

        public TimeSpan SampleRate { get; set; }
    }

    public class PerformanceCountersBufferConfiguration : DiagnosticDataBufferConfiguration
    {
        public List<PerformanceCounterConfiguration> DataSources { get; set; } = new List<PerformanceCounterConfiguration>();
    }

    public class DiagnosticMonitorConfiguration
    {
        public TimeSpan ConfigurationChangePollInterval { get; set; }

        public DiagnosticDataBufferConfiguration Directories { get; set; } = new DiagnosticDataBufferConfiguration();

        public LogsBufferConfiguration DiagnosticInfrastructureLogs { get; set; } = new LogsBufferConfiguration();

        public LogsBufferConfiguration Logs { get; set; } = new LogsBufferConfiguration();

        public WindowsEventLogBufferConfiguration WindowsEventLog { get; set; } = new WindowsEventLogBufferConfiguration();

        public PerformanceCountersBufferConfiguration PerformanceCounters { get; set; } = new PerformanceCountersBufferConfiguration();
    }
}
