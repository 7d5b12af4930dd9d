using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    // alice is logged on (her Policies key is in the registry); Administrator and bob are not.
    public class RegTweakTests : ToolTest
    {
        /// <summary>
        /// The account SIDs end in their relative ids: 500 for Administrator, 1001 for alice and
        /// 1002 for bob.
        /// </summary>
        const string Sid = "S-1-5-21-1111111111-2222222222-3333333333-";
        const string PoliciesKey = @"software\microsoft\windows\currentversion\policies";
        /// <summary>
        /// Lower-cased to match the folder made below, because the Key attribute the tool records
        /// is compared exactly.
        /// </summary>
        static readonly string AliceKey = @"HKEY_USERS\" + (Sid + "1001").ToLowerInvariant() + @"\" + PoliciesKey;

        // Alice's key already holds an entry for SYSTEM.
        public RegTweakTests()
        {
            // Only alice gets a folder, so only her Policies key exists in the Mono registry.
            // Administrator and bob therefore come out NOK.
            Directory.CreateDirectory(Path.Combine(Folder, "registry", "Users", (Sid + "1001").ToLowerInvariant(), PoliciesKey.Replace('\\', '/')));
            XDocument repository = XDocument.Load(Repository);
            // This rule for another identity must survive every run. AssertOneRuleForAlice expects
            // it first.
            repository.Root.Add(new XElement("RegistryAccessRule", new XAttribute("Key", AliceKey), new XAttribute("Identity", @"NT AUTHORITY\SYSTEM"),
                                             new XAttribute("Rights", RegistryRights.FullControl), new XAttribute("Type", AccessControlType.Allow)));
            repository.Save(Repository);
        }

        void AssertOneRuleForAlice(AccessControlType type)
        {
            XElement[] rules = Instances("RegistryAccessRule");
            // Exactly two rules may be present, so deny must replace alice's allow rule and not
            // add to it.
            Assert.Equal(new[] { @"NT AUTHORITY\SYSTEM", @"HOST\alice" }, rules.Select(entry => (string)entry.Attribute("Identity")));
            XElement rule = rules[1];
            Assert.Equal(AliceKey, (string)rule.Attribute("Key"));
            Assert.Equal((RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys |
                          RegistryRights.Delete | RegistryRights.ReadPermissions | RegistryRights.ChangePermissions).ToString(), (string)rule.Attribute("Rights"));
            Assert.Equal((InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit).ToString(), (string)rule.Attribute("Inheritance"));
            Assert.Equal(PropagationFlags.None.ToString(), (string)rule.Attribute("Propagation"));
            Assert.Equal(type.ToString(), (string)rule.Attribute("Type"));
        }

        [Fact]
        public void AllowSetsAnAllowRuleForEachLoggedOnUser()
        {
            Assert.Equal("User [Administrator] with id [" + Sid + "500] NOK\n" +
                         "Permission set to user [alice] with id [" + Sid + "1001]\n" +
                         "User [bob] with id [" + Sid + "1002] NOK\n", Run("regtweak.exe", "allow"));
            AssertOneRuleForAlice(AccessControlType.Allow);
        }

        [Fact]
        public void DenyReplacesTheRuleWithADenyRule()
        {
            // Allow runs first so that deny has a rule of alice's to replace.
            Run("regtweak.exe", "allow");
            Assert.Contains("Permission set to user [alice] with id [" + Sid + "1001]\n", Run("regtweak.exe", "deny"));
            AssertOneRuleForAlice(AccessControlType.Deny);
        }

        [Fact]
        public void NoArgumentPrintsTheUsage()
        {
            Assert.Equal("Use: regtweak [allow|deny]\n", Run("regtweak.exe"));
        }
    }
}
