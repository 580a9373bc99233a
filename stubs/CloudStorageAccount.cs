// Stand-in for the Windows Azure SDK's storage account (Microsoft.WindowsAzure.CloudStorageAccount),
// which no registry here serves. It only parses a connection string and keeps the account's name.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        /// <summary>
        /// The name of the local development account, chosen by UseDevelopmentStorage=true.
        /// </summary>
        const string DevelopmentAccountName = "devstoreaccount1";

        private CloudStorageAccount(string accountName)
        {
            AccountName = accountName;
        }

        internal string AccountName { get; private set; }

        /// <summary>
        /// Accepts UseDevelopmentStorage=true, or key=value pairs separated by ';' that hold at
        /// least AccountName and AccountKey. Anything else throws FormatException.
        /// </summary>
        public static CloudStorageAccount Parse(string connectionString)
        {
            Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (connectionString ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals <= 0)
                {
                    throw new FormatException("Not a key=value pair in the storage connection string: " + pair);
                }
                settings[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
            }

            string value;
            if (settings.TryGetValue("UseDevelopmentStorage", out value) && value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                return new CloudStorageAccount(DevelopmentAccountName);
            }
            string accountName, accountKey;
            if (settings.TryGetValue("AccountName", out accountName) && accountName.Length > 0
                && settings.TryGetValue("AccountKey", out accountKey) && accountKey.Length > 0)
            {
                return new CloudStorageAccount(accountName);
            }
            throw new FormatException("The storage connection string names neither the development account nor an AccountName and AccountKey.");
        }
    }
}
