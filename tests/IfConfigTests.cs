using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class IfConfigTests : ToolTest
    {
        /// <summary>
        /// Run joins the arguments with spaces and no quoting, so an argument holding a space or
        /// left empty does not reach the tool as one argument.
        /// </summary>
        string IfConfig(params string[] args) => Run("ifconfig.exe", args);

        XElement Adapter(string index) => Instances("Win32_NetworkAdapterConfiguration").Single(adapter => (string)adapter.Attribute("Index") == index);

        static string[] Values(XElement adapter, string property) => adapter.Elements(property).Select(item => item.Value).ToArray();

        [Fact]
        public void ListShowsTheIpEnabledAdaptersOnly()
        {
            string output = IfConfig("/list");

            Assert.Contains("Interface Number : 1\n[00000001] Ethernet Adapter\n SVC: 'e1dexpress' MAC: [02:00:00:00:00:01]\n", output);
            Assert.Contains("Interface Number : 2\n[00000002] Wireless Adapter\n SVC: 'netwlan' MAC: [02:00:00:00:00:02]\n", output);
            // The test's name says only IP-enabled adapters are listed, so an adapter described as
            // WAN Miniport must not appear.
            Assert.DoesNotContain("WAN Miniport", output);
        }

        [Fact]
        public void AllShowsTheSettingsOfEachIpEnabledAdapter()
        {
            string output = IfConfig("/all");

            Assert.Contains("-- Parsing: [00000001] Ethernet Adapter\n\nDHCP                      :False\nDHCPServer                :\n" +
                            "DNS Server                :192.0.2.53 192.0.2.54 \nMAC Address               :02:00:00:00:00:01\n" +
                            "IP  Address               :192.0.2.10 \nSubnet Mask               :255.255.255.0 \n" +
                            "Default Gateway           :192.0.2.1 \n", output);
            // Only the wireless adapter has a DHCP server; the Ethernet adapter above shows an
            // empty one.
            Assert.Contains("DHCPServer                :198.51.100.1\n", output);
            Assert.DoesNotContain("WAN Miniport", output);
        }

        [Fact]
        public void EthShowsOneAdapterAndInfoItsFullSettings()
        {
            string output = IfConfig("/eth", "2");
            Assert.StartsWith("[00000002] Wireless Adapter\n", output);
            // In /eth output each value is padded with four spaces after the colon, unlike /all.
            Assert.Contains("IP  Address               :    198.51.100.20 \n", output);
            // MTU and DNSHostName appear only when /info is added.
            Assert.DoesNotContain("MTU", output);

            output = IfConfig("/eth", "2", "/info");
            Assert.Contains("MTU                       :    1500\n", output);
            Assert.Contains("DNSHostName               :    HOST\n", output);
        }

        [Fact]
        public void IpAndMaskAreSetTogetherAndTurnDhcpOff()
        {
            // Addresses and masks are comma-separated and paired by position.
            IfConfig("/eth", "2", "/ip", "198.51.100.21,198.51.100.22", "/mask", "255.255.255.0,255.255.0.0");

            XElement adapter = Adapter("2");
            Assert.Equal(new[] { "198.51.100.21", "198.51.100.22" }, Values(adapter, "IPAddress"));
            Assert.Equal(new[] { "255.255.255.0", "255.255.0.0" }, Values(adapter, "IPSubnet"));
            Assert.Equal("False", (string)adapter.Attribute("DHCPEnabled"));
            Assert.Contains("IP  Address               :    198.51.100.21 198.51.100.22 \n", IfConfig("/eth", "2"));
        }

        [Fact]
        public void IpAloneKeepsTheMasksAndMaskAloneKeepsTheAddresses()
        {
            IfConfig("/eth", "1", "/ip", "192.0.2.11");
            Assert.Equal(new[] { "192.0.2.11" }, Values(Adapter("1"), "IPAddress"));
            Assert.Equal(new[] { "255.255.255.0" }, Values(Adapter("1"), "IPSubnet"));

            IfConfig("/eth", "1", "/mask", "255.255.0.0");
            Assert.Equal(new[] { "192.0.2.11" }, Values(Adapter("1"), "IPAddress"));
            Assert.Equal(new[] { "255.255.0.0" }, Values(Adapter("1"), "IPSubnet"));
        }

        [Fact]
        public void GatewaysGetMetricsInOrderAndDnsKeepsItsOrder()
        {
            IfConfig("/eth", "1", "/gw", "192.0.2.1,192.0.2.2", "/dns", "192.0.2.54,192.0.2.53");

            XElement adapter = Adapter("1");
            Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, Values(adapter, "DefaultIPGateway"));
            // Each gateway gets a metric of its position, counted from 1: the first gets 1 and the
            // second gets 2.
            Assert.Equal(new[] { "1", "2" }, Values(adapter, "GatewayCostMetric"));
            // The DNS servers keep the given order and are not sorted.
            Assert.Equal(new[] { "192.0.2.54", "192.0.2.53" }, Values(adapter, "DNSServerSearchOrder"));
        }

        /// <summary>
        /// Levels are matched without regard to case. "Full" turns DHCP on and clears DNS,
        /// "ipaddress" turns DHCP on but keeps both DNS servers, and "Dns" leaves DHCP off and
        /// clears only DNS.
        /// </summary>
        [Theory]
        [InlineData("Full", "True", 0)]
        [InlineData("ipaddress", "True", 2)]
        [InlineData("Dns", "False", 0)]
        public void DhcpSwitchesTheAddressTheDnsOrBoth(string level, string dhcpEnabled, int dnsServers)
        {
            IfConfig("/eth", "1", "/dhcp", level);

            XElement adapter = Adapter("1");
            Assert.Equal(dhcpEnabled, (string)adapter.Attribute("DHCPEnabled"));
            Assert.Equal(dnsServers, Values(adapter, "DNSServerSearchOrder").Length);
        }

        [Fact]
        public void DumpWritesALineThatRestoresTheSettings()
        {
            string file = Path.Combine(Folder, "eth1.txt");
            IfConfig("/eth", "1", "/dump", file);
            string line = File.ReadAllText(file);
            // The dump has no trailing newline and lists the DNS servers comma-joined, in the form
            // /dns takes them.
            Assert.Equal("ifconfig /eth 1 /ip 192.0.2.10 /mask 255.255.255.0 /gw 192.0.2.1 /dns 192.0.2.53,192.0.2.54", line);

            IfConfig("/eth", "1", "/ip", "192.0.2.99", "/mask", "255.0.0.0", "/gw", "192.0.2.9", "/dns", "192.0.2.9");
            // Skip(1) drops "ifconfig", since Run already names the program.
            IfConfig(line.Split(' ').Skip(1).ToArray());

            XElement adapter = Adapter("1");
            Assert.Equal(new[] { "192.0.2.10" }, Values(adapter, "IPAddress"));
            Assert.Equal(new[] { "255.255.255.0" }, Values(adapter, "IPSubnet"));
            Assert.Equal(new[] { "192.0.2.1" }, Values(adapter, "DefaultIPGateway"));
            Assert.Equal(new[] { "192.0.2.53", "192.0.2.54" }, Values(adapter, "DNSServerSearchOrder"));

            // WMI gives no list at all for an adapter without DNS servers.
            IfConfig("/eth", "1", "/dhcp", "Dns");
            IfConfig("/eth", "1", "/dump", file);
            // The dump then ends in "/dns " with nothing after it.
            Assert.Equal("ifconfig /eth 1 /ip 192.0.2.10 /mask 255.255.255.0 /gw 192.0.2.1 /dns ", File.ReadAllText(file));
        }

        [Fact]
        public void VerboseTracesWhatIsSentAndTheReturnCode()
        {
            // /v must come before /eth. Each change is echoed and followed by its return code.
            Assert.StartsWith("Setting DNS Servers to : 192.0.2.9\nReturn Code : 0\n", IfConfig("/v", "/eth", "1", "/dns", "192.0.2.9"));
            Assert.DoesNotContain("Return Code", IfConfig("/eth", "1", "/dns", "192.0.2.9"));
        }

        [Fact]
        public void AnAdapterThatWmiLacksPrintsOneErrorLine()
        {
            // An index missing from WMI gives exactly this line, and no usage text.
            Assert.Equal("An exception was thrown!: Not found: Win32_NetworkAdapterConfiguration.Index=99\n", IfConfig("/eth", "99"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/eth")]
        [InlineData("/bogus")]
        [InlineData("/ip 192.0.2.11")]
        [InlineData("/list /eth 1")]
        public void ABadCommandLinePrintsTheUsage(string commandLine)
        {
            // Each case must print the usage: no arguments, /eth without a number, an unknown
            // switch, a change without /eth, and /list together with /eth.
            Assert.StartsWith("Use: ifconfig [/v] (/list | /all | /eth N ", Run("ifconfig.exe", commandLine));
        }
    }
}
