using System;
using System.IO;
using System.Threading;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace Registry_tweak
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Use: regtweak [allow|deny]");
                return;
            }
            // Matching is exact and case-sensitive; any other single argument does nothing and
            // prints nothing.
            if (args[0].Equals("allow"))
            {
                GrantAllAccessPermission(true);
            }
            else if (args[0].Equals("deny"))
            {
                GrantAllAccessPermission(false);
            }
        }

        static void GrantAllAccessPermission(Boolean allow)
        {
            try
            {
                String registryKey = null;
                // Win32_UserAccount without a filter can also return domain accounts on a
                // domain-joined machine, which can make the enumeration slow.
                SelectQuery query = new SelectQuery("Win32_UserAccount");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                // Each account is handled in its own try block, so one failing user does not stop
                // the rest.
                foreach (ManagementObject userAccount in searcher.Get())
                {
                    String username = null;
                    String sid = null;
                    try
                    {
                        username = userAccount["Name"].ToString();
                        // A bare account name is resolved by the system's lookup order, so a local
                        // and a domain account with the same name may resolve to a different SID
                        // than the WMI entry.
                        NTAccount account = new NTAccount(username);
                        SecurityIdentifier userSID = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                        sid = userSID.ToString();
                        registryKey = sid + "\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies";

                        // Translating the SID back gives the qualified DOMAIN\name form used as
                        // the rule's identity, rather than the bare name from WMI.
                        NTAccount qualifiedAccount = userSID.Translate(typeof(NTAccount)) as NTAccount;

                        // Returns null when the user's hive is not loaded under HKEY_USERS, for
                        // example when that user is not logged on; the call at GetAccessControl
                        // then throws and the user is reported as NOK.
                        RegistryKey permissionsKey = Registry.Users.OpenSubKey(registryKey, true);
                        try
                        {
                            // The ACL written to the key is the one it had, so the entries of other
                            // accounts stay; the rule set below replaces only this user's entries.
                            RegistrySecurity security = permissionsKey.GetAccessControl();
                            RegistryAccessRule rule = null;
                            if (allow)
                            {
                                rule = new RegistryAccessRule(
                                                        qualifiedAccount.ToString(),
                                                            RegistryRights.QueryValues |
                                                            RegistryRights.SetValue |
                                                            RegistryRights.CreateSubKey |
                                                            RegistryRights.EnumerateSubKeys |
                                                            RegistryRights.Delete |
                                                            RegistryRights.ReadPermissions |
                                                            RegistryRights.ChangePermissions,
                                                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                            PropagationFlags.None,
                                                            AccessControlType.Allow);
                            }
                            else
                            {
                                // Same rights as the allow rule but of Deny type; a matching deny
                                // entry outweighs any allow entry for that user.
                                rule = new RegistryAccessRule(
                                                        qualifiedAccount.ToString(),
                                                            RegistryRights.QueryValues |
                                                            RegistryRights.SetValue |
                                                            RegistryRights.CreateSubKey |
                                                            RegistryRights.EnumerateSubKeys |
                                                            RegistryRights.Delete |
                                                            RegistryRights.ReadPermissions |
                                                            RegistryRights.ChangePermissions,
                                                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                            PropagationFlags.None,
                                                            AccessControlType.Deny);
                            }
                            security.ResetAccessRule(rule);
                            permissionsKey.SetAccessControl(security);
                            Console.WriteLine("Permission set to user [" + username + "] with id [" + sid + "]");
                        }
                        finally
                        {
                            if (permissionsKey != null)
                            {
                                permissionsKey.Dispose();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Either value can still be null here if the failure happened before it
                        // was set.
                        Console.WriteLine("User [" + username + "] with id [" + sid + "] NOK");
                    }
                }


            }
            catch (System.Security.SecurityException ex)
            {
                Console.WriteLine("An exception in GrantAllAccessPermission, security exception!: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("An exception in GrantAllAccessPermission, access denied!:" + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception was thrown!: " + ex.Message);
            }
        }
    }
}
