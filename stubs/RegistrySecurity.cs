// Stands in for Windows' registry-key security, which Mono does not have. Registry and RegistryKey
// hand on to Mono's own registry, as it is; GetAccessControl and SetAccessControl, which Mono's
// keys only refuse, read and record a key's rules in the WMI stand-in's repository
// (Management.cs), one RegistryAccessRule element per rule, as WMI's registry provider holds key
// security on Windows. Compiled into regtweak in place of mscorlib's.
extern alias corlib;

using System;
using System.Collections.Generic;
using System.Management;
using System.Security.AccessControl;
using System.Xml.Linq;

namespace Microsoft.Win32
{
    static class Registry
    {
        public static readonly RegistryKey Users = new RegistryKey(corlib::Microsoft.Win32.Registry.Users);
    }

    sealed class RegistryKey : IDisposable
    {
        readonly corlib::Microsoft.Win32.RegistryKey key;

        internal RegistryKey(corlib::Microsoft.Win32.RegistryKey key)
        {
            this.key = key;
        }

        // Null when the subkey does not exist, as with Mono's keys.
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            corlib::Microsoft.Win32.RegistryKey subKey = key.OpenSubKey(name, writable);
            return subKey == null ? null : new RegistryKey(subKey);
        }

        // The key's rules as recorded.
        public RegistrySecurity GetAccessControl()
        {
            RegistrySecurity security = new RegistrySecurity();
            foreach (XElement element in Repository.Select("RegistryAccessRule", "Key", key.Name))
            {
                security.Rules.Add(new RegistryAccessRule(new XElement(element)));
            }
            return security;
        }

        // Replaces the key's rules with the given ones.
        public void SetAccessControl(RegistrySecurity registrySecurity)
        {
            Repository.Select("RegistryAccessRule", "Key", key.Name).Remove();
            foreach (RegistryAccessRule rule in registrySecurity.Rules)
            {
                rule.Element.SetAttributeValue("Key", key.Name);
                Repository.Root.Add(rule.Element);
            }
            Repository.Save();
        }

        public void Dispose()
        {
            key.Dispose();
        }
    }
}

namespace System.Security.AccessControl
{
    class RegistryAccessRule
    {
        internal readonly XElement Element;

        public RegistryAccessRule(string identity, RegistryRights registryRights, InheritanceFlags inheritanceFlags,
                                  PropagationFlags propagationFlags, AccessControlType type)
        {
            Element = new XElement("RegistryAccessRule",
                new XAttribute("Identity", identity),
                new XAttribute("Rights", registryRights),
                new XAttribute("Inheritance", inheritanceFlags),
                new XAttribute("Propagation", propagationFlags),
                new XAttribute("Type", type));
        }

        internal RegistryAccessRule(XElement element)
        {
            Element = element;
        }
    }

    class RegistrySecurity
    {
        internal readonly List<RegistryAccessRule> Rules = new List<RegistryAccessRule>();

        // Removes every rule of the rule's identity, allow and deny alike, and adds the rule.
        public void ResetAccessRule(RegistryAccessRule rule)
        {
            Rules.RemoveAll(old => (string)old.Element.Attribute("Identity") == (string)rule.Element.Attribute("Identity"));
            Rules.Add(rule);
        }
    }
}
