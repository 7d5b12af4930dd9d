// Stands in for Windows' registry-key security, which Mono does not have: SetAccessControl records
// a key's rules in the WMI stand-in's repository (Management.cs), one RegistryAccessRule element
// per rule, as WMI's registry provider holds key security on Windows. Compiled into regtweak in
// place of mscorlib's; the registry itself stays Mono's.
using System.Collections.Generic;
using System.Management;
using System.Xml.Linq;
using Microsoft.Win32;

namespace System.Security.AccessControl
{
    class RegistryAccessRule
    {
        internal readonly XAttribute[] Attributes;

        public RegistryAccessRule(string identity, RegistryRights registryRights, InheritanceFlags inheritanceFlags,
                                  PropagationFlags propagationFlags, AccessControlType type)
        {
            Attributes = new[]
            {
                new XAttribute("Identity", identity),
                new XAttribute("Rights", registryRights),
                new XAttribute("Inheritance", inheritanceFlags),
                new XAttribute("Propagation", propagationFlags),
                new XAttribute("Type", type)
            };
        }
    }

    class RegistrySecurity
    {
        internal readonly List<RegistryAccessRule> Rules = new List<RegistryAccessRule>();

        public void AddAccessRule(RegistryAccessRule rule)
        {
            Rules.Add(rule);
        }
    }

    static class RegistryKeySecurity
    {
        // Replaces the key's rules with the given ones. A key that OpenSubKey did not find is null,
        // and the call throws as the instance method would.
        public static void SetAccessControl(this RegistryKey key, RegistrySecurity registrySecurity)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            Repository.Select("RegistryAccessRule", "Key", key.Name).Remove();
            foreach (RegistryAccessRule rule in registrySecurity.Rules)
            {
                Repository.Root.Add(new XElement("RegistryAccessRule", new XAttribute("Key", key.Name), rule.Attributes));
            }
            Repository.Save();
        }
    }
}
