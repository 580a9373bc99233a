// Stand-in for the Windows Azure role runtime (Microsoft.WindowsAzure.ServiceRuntime), which no
// registry here serves. The role's settings come from ServiceConfiguration.cscfg in the
// application's base directory; its first Role element is the role this instance belongs to.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
    public static class RoleEnvironment
    {
        static XElement s_role;

        static XElement CurrentRoleElement
        {
            get
            {
                if (s_role == null)
                {
                    XElement root = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ServiceConfiguration.cscfg")).Root;
                    s_role = root.Element(root.Name.Namespace + "Role");
                }
                return s_role;
            }
        }

        /// <summary>
        /// A local deployment, as the role runs outside the cloud.
        /// </summary>
        public static string DeploymentId
        {
            get { return "deployment(local)"; }
        }

        /// <summary>
        /// The only instance of the role: its id is the role name followed by _IN_0.
        /// </summary>
        public static RoleInstance CurrentRoleInstance
        {
            get
            {
                Role role = new Role((string)CurrentRoleElement.Attribute("name"));
                return new RoleInstance(role.Name + "_IN_0", role);
            }
        }

        /// <summary>
        /// Returns the value of the role's setting with that name; throws RoleEnvironmentException
        /// when the role has no such setting.
        /// </summary>
        public static string GetConfigurationSettingValue(string configurationSettingName)
        {
            XNamespace ns = CurrentRoleElement.Name.Namespace;
            XElement setting = CurrentRoleElement.Elements(ns + "ConfigurationSettings").Elements(ns + "Setting")
                .FirstOrDefault(s => (string)s.Attribute("name") == configurationSettingName);
            if (setting == null)
            {
                throw new RoleEnvironmentException("The role has no configuration setting named " + configurationSettingName + ".");
            }
            return (string)setting.Attribute("value");
        }
    }

    public class Role
    {
        internal Role(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class RoleInstance
    {
        internal RoleInstance(string id, Role role)
        {
            Id = id;
            Role = role;
        }

        public string Id { get; private set; }

        public Role Role { get; private set; }
    }

    public class RoleEnvironmentException : Exception
    {
        public RoleEnvironmentException(string message) : base(message)
        {
        }
    }
}
