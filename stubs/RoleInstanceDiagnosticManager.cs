// Stand-in for the Windows Azure SDK's diagnostics management (Microsoft.WindowsAzure.Diagnostics.Management),
// which no registry here serves. In place of the control data kept in the storage account, it keeps
// each role instance's configuration, serialized, for the life of the process.
using System.Collections.Generic;
using System.Text.Json;

namespace Microsoft.WindowsAzure.Diagnostics.Management
{
    public static class CloudStorageAccountDiagnosticExtensions
    {
        public static RoleInstanceDiagnosticManager CreateRoleInstanceDiagnosticManager(this CloudStorageAccount storageAccount,
            string deploymentId, string roleName, string roleInstanceId)
        {
            return new RoleInstanceDiagnosticManager(string.Join("/", storageAccount.AccountName, deploymentId, roleName, roleInstanceId));
        }
    }

    public class RoleInstanceDiagnosticManager
    {
        /// <summary>
        /// Stored configurations, keyed by account name, deployment, role and instance.
        /// </summary>
        static readonly Dictionary<string, string> s_store = new Dictionary<string, string>();

        readonly string m_key;

        internal RoleInstanceDiagnosticManager(string key)
        {
            m_key = key;
        }

        /// <summary>
        /// Returns a copy of the stored configuration, or a new one when nothing is stored yet, so
        /// changes to it count only once SetCurrentConfiguration stores them.
        /// </summary>
        public DiagnosticMonitorConfiguration GetCurrentConfiguration()
        {
            string stored;
            if (s_store.TryGetValue(m_key, out stored))
            {
                return JsonSerializer.Deserialize<DiagnosticMonitorConfiguration>(stored);
            }
            return new DiagnosticMonitorConfiguration();
        }

        public void SetCurrentConfiguration(DiagnosticMonitorConfiguration config)
        {
            s_store[m_key] = JsonSerializer.Serialize(config);
        }
    }
}
