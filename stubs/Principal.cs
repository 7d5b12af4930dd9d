// Stands in for Windows' account lookup, which Mono does only for well-known names: NTAccount and
// SecurityIdentifier translate into each other through the Win32_UserAccount instances of the WMI
// stand-in (Management.cs). Compiled into regtweak in place of mscorlib's.
using System.Linq;
using System.Management;

namespace System.Security.Principal
{
    class NTAccount
    {
        readonly string name;

        // A bare account name, or Domain\Name.
        public NTAccount(string name)
        {
            this.name = name;
        }

        public object Translate(Type targetType)
        {
            return UserAccount.Translate(account => name.Equals((string)account["Name"], StringComparison.OrdinalIgnoreCase) ||
                name.Equals(account["Domain"] + "\\" + account["Name"], StringComparison.OrdinalIgnoreCase), name, targetType);
        }

        public override string ToString()
        {
            return name;
        }
    }

    class SecurityIdentifier
    {
        readonly string sid;

        public SecurityIdentifier(string sid)
        {
            this.sid = sid;
        }

        public object Translate(Type targetType)
        {
            return UserAccount.Translate(account => sid.Equals((string)account["SID"], StringComparison.OrdinalIgnoreCase), sid, targetType);
        }

        public override string ToString()
        {
            return sid;
        }
    }

    static class UserAccount
    {
        internal static object Translate(Func<ManagementObject, bool> match, string identity, Type targetType)
        {
            ManagementObject account = new ManagementObjectSearcher(new SelectQuery("Win32_UserAccount")).Get().FirstOrDefault(match);
            if (account == null)
            {
                throw new IdentityNotMappedException("No account maps to " + identity);
            }
            if (targetType == typeof(SecurityIdentifier))
            {
                return new SecurityIdentifier((string)account["SID"]);
            }
            return new NTAccount(account["Domain"] + "\\" + account["Name"]);
        }
    }
}
