/*
 * Checks PlugIn against the Azure types in the stubs folder. Each test calls
 * ConfigureAzureDiagnostics or GetPerformanceCounterItems, and most read back the configuration
 * held for the current role instance through StoredConfiguration. PlugIn's settings are static and
 * the diagnostics store lasts the whole run, so state carries from test to test. That is why the
 * defaults test compares only what one call appends and why the other tests restore every setting
 * they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.Diagnostics.Management;
using Microsoft.WindowsAzure.ServiceRuntime;
using Xunit;

namespace WADConfigureWebRole.Tests
{
    /// <summary>
    /// The stand-in's store lasts the whole run, so each test compares what the manager holds
    /// after a call with what it held before, and puts back any PlugIn setting it changed.
    /// </summary>
    public class PlugInTests
    {
        /// <summary>
        /// Follows the same path as Program.Main, and each call returns a freshly deserialized
        /// copy, so a snapshot taken earlier is not changed by later calls.
        /// </summary>
        static DiagnosticMonitorConfiguration StoredConfiguration()
        {
            return CloudStorageAccount.Parse(RoleEnvironment.GetConfigurationSettingValue(PlugIn.WADConnectionString))
                .CreateRoleInstanceDiagnosticManager(RoleEnvironment.DeploymentId,
                    RoleEnvironment.CurrentRoleInstance.Role.Name, RoleEnvironment.CurrentRoleInstance.Id)
                .GetCurrentConfiguration();
        }

        [Fact]
        public void ConfigureAzureDiagnosticsStoresTheDefaults()
        {
            // Taken first so that the data sources this call appends can be told apart from those
            // left by calls in earlier tests.
            DiagnosticMonitorConfiguration before = StoredConfiguration();

            PlugIn.ConfigureAzureDiagnostics();

            DiagnosticMonitorConfiguration after = StoredConfiguration();
            TimeSpan minute = TimeSpan.FromMinutes(1);
            Assert.Equal(TimeSpan.FromSeconds(60), after.ConfigurationChangePollInterval);
            // In the order Directories, infrastructure logs, logs, event log, performance
            // counters.
            Assert.Equal(new[] { 512, 10, 10, 10, 30 }, new[] { after.Directories.BufferQuotaInMB, after.DiagnosticInfrastructureLogs.BufferQuotaInMB,
                after.Logs.BufferQuotaInMB, after.WindowsEventLog.BufferQuotaInMB, after.PerformanceCounters.BufferQuotaInMB });
            Assert.Equal(new[] { minute, minute, minute, minute, minute }, new[] { after.Directories.ScheduledTransferPeriod, after.DiagnosticInfrastructureLogs.ScheduledTransferPeriod,
                after.Logs.ScheduledTransferPeriod, after.WindowsEventLog.ScheduledTransferPeriod, after.PerformanceCounters.ScheduledTransferPeriod });
            Assert.Equal(new[] { LogLevel.Warning, LogLevel.Warning, LogLevel.Error }, new[] { after.DiagnosticInfrastructureLogs.ScheduledTransferLogLevelFilter,
                after.Logs.ScheduledTransferLogLevelFilter, after.WindowsEventLog.ScheduledTransferLogLevelFilter });
            // The two selectors are appended after the existing ones rather than replacing them,
            // so each call grows the list by two.
            Assert.Equal(before.WindowsEventLog.DataSources.Concat(new[] { "Application!*", "System!*" }), after.WindowsEventLog.DataSources);
            Assert.Equal(before.PerformanceCounters.DataSources.Count + 2, after.PerformanceCounters.DataSources.Count);
            // Compares only the tail this call added, as (specifier, sample rate) pairs: the
            // processor counter every 10 seconds and requests per second every 20.
            Assert.Equal(new[] { (PlugIn.ProcessorCounterName, TimeSpan.FromSeconds(10)), (PlugIn.ApplicationsTotalRequestsPerSecName, TimeSpan.FromSeconds(20)) },
                after.PerformanceCounters.DataSources.Skip(before.PerformanceCounters.DataSources.Count).Select(c => (c.CounterSpecifier, c.SampleRate)));
        }

        [Fact]
        public void ConfigureAzureDiagnosticsStoresChangedQuotasAndTransferPeriods()
        {
            try
            {
                // Each value differs from its default, so a stored default would fail the
                // assertions below.
                PlugIn.DirectoriesBufferQuotaInMB = 256;
                PlugIn.PerformanceCountersBufferQuotaInMB = 40;
                // Transfer periods are set in minutes as doubles: 0.5 becomes 30 seconds and 5
                // becomes 5 minutes, as asserted below.
                PlugIn.LogsScheduledTransferPeriod = 0.5;
                PlugIn.WindowsEventLogScheduledTransferPeriod = 5;

                PlugIn.ConfigureAzureDiagnostics();

                DiagnosticMonitorConfiguration after = StoredConfiguration();
                Assert.Equal(256, after.Directories.BufferQuotaInMB);
                Assert.Equal(40, after.PerformanceCounters.BufferQuotaInMB);
                Assert.Equal(TimeSpan.FromSeconds(30), after.Logs.ScheduledTransferPeriod);
                Assert.Equal(TimeSpan.FromMinutes(5), after.WindowsEventLog.ScheduledTransferPeriod);
            }
            finally
            {
                // Puts back the defaults that ConfigureAzureDiagnosticsStoresTheDefaults expects,
                // so its result does not depend on which test runs first.
                PlugIn.DirectoriesBufferQuotaInMB = 512;
                PlugIn.PerformanceCountersBufferQuotaInMB = 30;
                PlugIn.LogsScheduledTransferPeriod = 1;
                PlugIn.WindowsEventLogScheduledTransferPeriod = 1;
            }
        }

        [Fact]
        public void ConfigureAzureDiagnosticsThrowsForASettingTheRoleDoesNotHave()
        {
            string settingName = PlugIn.WADConnectionString;
            try
            {
                // The role in ServiceConfiguration.cscfg has no setting with this name, so
                // GetConfigurationSettingValue throws RoleEnvironmentException.
                PlugIn.WADConnectionString = "NoSuchSetting";
                Assert.Throws<RoleEnvironmentException>(() => PlugIn.ConfigureAzureDiagnostics());
            }
            finally
            {
                // Restored so that later tests and calls still find the connection string setting.
                PlugIn.WADConnectionString = settingName;
            }
        }

        [Fact]
        public void GetPerformanceCounterItemsReturnsTheTableInANewList()
        {
            List<PerformanceCounterItem> first = PlugIn.GetPerformanceCounterItems();
            Assert.Equal(new[] { PlugIn.ProcessorCounterName, PlugIn.ApplicationsTotalRequestsPerSecName, PlugIn.RequestsRejectedName, PlugIn.RequestWaitTimeName,
                PlugIn.MemoryAvailableMbytesName, PlugIn.ConnectionsEstablishedName, PlugIn.NetworkBytesReceivedPerSecondName, PlugIn.NetworkBytesSentPerSecondName },
                first.Select(c => c.CounterName));
            // Priorities fall from 100 to 70 over the first four counters; the last four share 50.
            Assert.Equal(new[] { 100, 90, 80, 70, 50, 50, 50, 50 }, first.Select(c => c.PriorityLevel));

            // Changes an item and the list itself; the second call must still give eight items and
            // the original 10-second rate, so each call builds new items as well as a new list.
            first[0].SampleRate = 99;
            first.RemoveAt(1);

            List<PerformanceCounterItem> second = PlugIn.GetPerformanceCounterItems();
            Assert.Equal(8, second.Count);
            Assert.Equal(10, second[0].SampleRate);
        }
    }
}
