/*
 * Reads and changes the IP settings of Windows network adapters through the WMI class
 * Win32_NetworkAdapterConfiguration. A caller first assigns InterfaceNumber, which binds the
 * shared field mo to one adapter by its Index. The setters, display methods and DumpConfig then
 * all act on that bound object. Every change goes the same way: fetch the WMI method's parameter
 * object, fill in arrays built from comma-separated input, invoke the method, and trace its
 * ReturnValue when Verbose is on. The listing methods need no bound adapter, because they run
 * their own query over IP-enabled adapters.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management;
using System.IO;

namespace RENLALIO.Tools.IfConfig
{
    class IPConfig
    {
        /// <summary>
        /// Gates only the Trace output; the ReturnValue strings are still built when it is false.
        /// </summary>
        public bool Verbose = false;

        /// <summary>
        /// Trace.Listeners is process-wide, so each new instance adds another console listener to
        /// it.
        /// </summary>
        public IPConfig()
        {
            Trace.Listeners.Add(new TextWriterTraceListener(System.Console.Out));
        }

        /// <summary>
        /// The adapter that all setters, ShowInterfaceInfo, ShowInterfaceInfoShort and DumpConfig
        /// work on; it stays null until InterfaceNumber is assigned.
        /// </summary>
        ManagementObject mo;

        
        /// <summary>
        /// Write-only; assigning it replaces mo with a new object bound to the WMI path for that
        /// Index.
        /// </summary>
        public int InterfaceNumber
        {
            set
            {
                mo = new ManagementObject("Win32_NetworkAdapterConfiguration.Index=" + value.ToString());
                // Loads the instance right away, so later reads such as getIp, getMask and
                // DumpConfig see the values as of this call.
                mo.Get();
            }
        }

        /// <summary>
        /// Picks the WMI call by which arguments are non-empty: both go to setIpAndMask, only Ip
        /// keeps the current masks, and only NetMask keeps the current addresses. Only an exactly
        /// empty string counts as missing, and if both are empty nothing is sent.
        /// </summary>
        public void SetAddress(string Ip,string NetMask)
        {

                    if (Ip != string.Empty & NetMask != string.Empty)
                    {
                        setIpAndMask(Ip, NetMask);
                    }
                    else if (Ip != string.Empty)
                    {
                        setIp(Ip);
                    }
                    else if (NetMask != string.Empty)
                    {
                        setMask(NetMask);
                    }
        }


        /// <summary>
        /// Accepts a list such as "a, b", which splitString turns into {"a","b"} and passes as the
        /// search order in the given sequence.
        /// </summary>
        public void SetDnsServer(string DnsServer) 
        {
            string[] dns = splitString(DnsServer);
            ManagementBaseObject setDNS = null;
            ManagementBaseObject outParams = null;

            Trace.WriteLineIf(Verbose, "Setting DNS Servers to : " + DnsServer);
            setDNS = mo.GetMethodParameters("SetDNSServerSearchOrder");
            setDNS["DNSServerSearchOrder"] = dns;
            outParams = mo.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + outParams["ReturnValue"].ToString());
        }


        /// <summary>
        /// Each gateway gets a cost metric equal to its position plus one, so three gateways give
        /// metrics {1,2,3} and the first one listed is preferred.
        /// </summary>
        public void SetGateway(string Gateway)
        {
            string[] gateway = splitString(Gateway);
            // Sized to match the gateway array, because SetGateways receives the two arrays side
            // by side.
            int[] metric = new int[gateway.GetLength(0)];
            for (int i = 0; i < gateway.GetLength(0); i++)
            {
                metric[i] = i + 1;
            }
            ManagementBaseObject setGateway = null;
            ManagementBaseObject newGateway = null;

            Trace.WriteLineIf(Verbose, "Setting the Gateway to : " + Gateway);
            setGateway = mo.GetMethodParameters("SetGateways");
            setGateway["DefaultIPGateway"] = gateway;
            setGateway["GatewayCostMetric"] = metric;
            newGateway = mo.InvokeMethod("SetGateways", setGateway, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + newGateway["ReturnValue"].ToString());
        }

        /// <summary>
        /// Chooses what SetDhcp turns back to automatic: both address and DNS, only the address, or
        /// only DNS.
        /// </summary>
        public enum DhcpLevel
        {
            Full,
            IPAddress,
            Dns
        }

        /// <summary>
        /// A value outside the three named cases matches no case and changes nothing.
        /// </summary>
        public void SetDhcp(IPConfig.DhcpLevel Level)
        {
            switch (Level)
            {
                case DhcpLevel.Full:
                    {
                        // The address is switched to DHCP before the DNS list is reset.
                        setIPDhcp();
                        setDnsDhcp();
                        break;
                    }
                case DhcpLevel.IPAddress:
                    {
                        setIPDhcp();
                        break;
                    }
                case DhcpLevel.Dns:
                    {
                        setDnsDhcp();
                        break;
                    }

            }
        }


        /// <summary>
        /// Prints the Index beside each adapter, which is the number to assign to InterfaceNumber.
        /// </summary>
        public void ShowInterfaces()
        {
            ManagementObjectCollection interfaces = GetInterfaces();
            foreach (ManagementObject adapter in interfaces)
            {
                Console.WriteLine("Interface Number : " + adapter["Index"]);
                Console.WriteLine("{0}\n SVC: '{1}' MAC: [{2}]\n",
                                       adapter["Caption"],
                                       adapter["ServiceName"],
                                       adapter["MACAddress"]);
            }
        }

        /// <summary>
        /// Returns only adapters with IP enabled, and only the four selected properties are filled
        /// in on each result.
        /// </summary>
        public ManagementObjectCollection GetInterfaces()
        {
            var searcher = new ManagementObjectSearcher("Select Index, Caption, ServiceName, MACAddress " +
                                                        "from Win32_NetworkAdapterConfiguration " +
                                                        "where IPEnabled=true");
            return searcher.Get();
        }


        public void ShowAllInterfacesShortInfo()
        {
            ManagementObjectCollection interfaces = GetInterfaces();
            // This local hides the field mo, so listing every adapter leaves the selected
            // interface unchanged.
            ManagementObject mo = null;
            foreach (ManagementObject adapter in interfaces)
            {
                Console.WriteLine("-- Parsing: " + adapter["Caption"] + "\n");
                // A new object is bound by Index because the query results carry only four
                // properties, not DHCP, DNS or address data.
                mo = new ManagementObject("Win32_NetworkAdapterConfiguration.Index=" + adapter["Index"]);
                Console.WriteLine("DHCP                      :" + mo["DHCPEnabled"]);
                Console.WriteLine("DHCPServer                :" + mo["DHCPServer"]);
                Console.WriteLine("DNS Server                :" + ShowWMIArray(mo["DNSServerSearchOrder"]));
                Console.WriteLine("MAC Address               :" + mo["MACAddress"]);
                Console.WriteLine("IP  Address               :" + ShowWMIArray(mo["IPAddress"]));
                Console.WriteLine("Subnet Mask               :" + ShowWMIArray(mo["IPSubnet"]));
                Console.WriteLine("Default Gateway           :" + ShowWMIArray(mo["DefaultIPGateway"]));
                Console.WriteLine();

            }
        }


        /// <summary>
        /// Calls Get again so the output shows current values, including changes made through this
        /// instance; InterfaceNumber must be assigned first.
        /// </summary>
        public void ShowInterfaceInfoShort()
        {
            mo.Get();
            if (mo != null)
            {
                Console.WriteLine(mo["Caption"] + "\n");
                Console.WriteLine("DHCP                      :    " + mo["DHCPEnabled"]);
                Console.WriteLine("DHCPServer                :    " + mo["DHCPServer"]);
                Console.WriteLine("DNS Server                :    " + ShowWMIArray(mo["DNSServerSearchOrder"]));
                Console.WriteLine("MAC Address               :    " + mo["MACAddress"]);
                Console.WriteLine("IP  Address               :    " + ShowWMIArray(mo["IPAddress"]));
                Console.WriteLine("Subnet Mask               :    " + ShowWMIArray(mo["IPSubnet"]));
                Console.WriteLine("Default Gateway           :    " + ShowWMIArray(mo["DefaultIPGateway"]));
                Console.WriteLine();
            }
        }


        /// <summary>
        /// Like ShowInterfaceInfoShort, it refreshes mo first and needs InterfaceNumber assigned;
        /// it prints a wider set of adapter properties in groups split by blank lines.
        /// </summary>
        public void ShowInterfaceInfo()
        {
            mo.Get();
            if (mo != null)
            {
                Console.WriteLine(mo["Caption"] + "\n");
                Console.WriteLine("ArpAlwaysSourceRoute      :    " + mo["ArpAlwaysSourceRoute"]);
                Console.WriteLine("ArpUseEtherSNAP           :    " + mo["ArpUseEtherSNAP"]);
                Console.WriteLine("DeadGWDetectEnabled       :    " + mo["DeadGWDetectEnabled"]);
                Console.WriteLine("IPUseZeroBroadcast        :    " + mo["IPUseZeroBroadcast"]);
                Console.WriteLine("KeepAliveInterval         :    " + mo["KeepAliveInterval"]);
                Console.WriteLine("KeepAliveTime             :    " + mo["KeepAliveTime"]);
                Console.WriteLine("MTU                       :    " + mo["MTU"]);

                Console.WriteLine("PMTUBHDetectEnabled       :    " + mo["PMTUBHDetectEnabled"]);
                Console.WriteLine("PMTUDiscoveryEnabled      :    " + mo["PMTUDiscoveryEnabled"]);

                Console.WriteLine("IPUseZeroBroadcast        :    " + mo["IPUseZeroBroadcast"]);

                Console.WriteLine("TcpWindowSize             :    " + mo["TcpWindowSize"]);
                Console.WriteLine("UseRFC1122UrgentPointer   :    " + mo["TcpUseRFC1122UrgentPointer"]);
                Console.WriteLine("TcpNumConnections         :    " + mo["TcpNumConnections"]);
                Console.WriteLine("MaxDataRetransmissions    :    " + mo["TcpMaxDataRetransmissions"]);
                Console.WriteLine("MaxConnectRetransmissions :    " + mo["TcpMaxConnectRetransmissions"]);

                Console.WriteLine("DefaultTOS                :    " + mo["DefaultTOS"]);
                Console.WriteLine("DefaultTTL                :    " + mo["DefaultTTL"]);
                Console.WriteLine();
                // Each line prints whatever the property holds; a null value concatenates as an
                // empty string.
                Console.WriteLine("IPXEnabled                :    " + mo["IPXEnabled"]);
                Console.WriteLine("IPXAddress                :    " + mo["IPXAddress"]);
                Console.WriteLine("IPXFrameType              :    " + mo["IPXFrameType"]);
                Console.WriteLine("IPXNetworkNumber          :    " + mo["IPXNetworkNumber"]);
                Console.WriteLine("IPXVirtualNetNumber       :    " + mo["IPXVirtualNetNumber"]);
                Console.WriteLine();
                Console.WriteLine("WINSResolutionEnabled     :    " + mo["DNSEnabledForWINSResolution"]);
                Console.WriteLine("PrimaryServer             :    " + mo["WINSPrimaryServer"]);
                Console.WriteLine("SecondaryServer           :    " + mo["WINSSecondaryServer"]);
                Console.WriteLine("WINSEnableLMHostsLookup   :    " + mo["WINSEnableLMHostsLookup"]);
                Console.WriteLine("WINSHostLookupFile        :    " + mo["WINSHostLookupFile"]);
                Console.WriteLine("WINSScopeID               :    " + mo["WINSScopeID"]);
                Console.WriteLine("TcpipNetbiosOptions       :    " + mo["TcpipNetbiosOptions"]);
                Console.WriteLine();
                Console.WriteLine("IPFilterSecurityEnabled   :    " + mo["IPFilterSecurityEnabled"]);
                Console.WriteLine("IPPortSecurityEnabled     :    " + mo["IPPortSecurityEnabled"]);
                // These properties are arrays, so they go through ShowWMIArray rather than
                // straight concatenation.
                Console.WriteLine("IPSecPermitIPProtocols    :    " + ShowWMIArray(mo["IPSecPermitIPProtocols"]));
                Console.WriteLine("IPSecPermitTCPPorts       :    " + ShowWMIArray(mo["IPSecPermitTCPPorts"]));
                Console.WriteLine("IPSecPermitUDPPorts       :    " + ShowWMIArray(mo["IPSecPermitUDPPorts"]));

                Console.WriteLine();
                Console.WriteLine("DHCP                      :    " + mo["DHCPEnabled"]);
                Console.WriteLine("DHCPServer                :    " + mo["DHCPServer"]);
                Console.WriteLine("Lease Expires             :    " + mo["DHCPLeaseExpires"]);
                Console.WriteLine("Lease Obtained            :    " + mo["DHCPLeaseObtained"]);
                Console.WriteLine();
                Console.WriteLine("DNS Server                :    " + ShowWMIArray(mo["DNSServerSearchOrder"]));
                Console.WriteLine("DNSHostName               :    " + mo["DNSHostName"]);

                Console.WriteLine("SuffixSearchOrder         :    " + ShowWMIArray(mo["DNSDomainSuffixSearchOrder"]));
                Console.WriteLine("DomainDNSRegistration     :    " + mo["DomainDNSRegistrationEnabled"]);
                Console.WriteLine("FullDomainRegistration    :    " + mo["FullDNSRegistrationEnabled"]);
                Console.WriteLine();
                Console.WriteLine("MAC Address               :    " + mo["MACAddress"]);
                Console.WriteLine("IP  Address               :    " + ShowWMIArray(mo["IPAddress"]));
                Console.WriteLine("Subnet Mask               :    " + ShowWMIArray(mo["IPSubnet"]));
                Console.WriteLine("Default Gateway           :    " + ShowWMIArray(mo["DefaultIPGateway"]));
                Console.WriteLine();
            }
        }

        /// <summary>
        /// Writes one command line that could reapply this adapter's index, addresses, masks,
        /// gateways and DNS servers. For two addresses and one mask it produces "ifconfig /eth N
        /// /ip a,b /mask m /gw ... /dns ...". It reads mo without calling Get, so the values come
        /// from the last Get.
        /// </summary>
        public void DumpConfig(string FileName)
        {
            StringBuilder sb = new StringBuilder();
            // A property that is null, such as an adapter with no gateway, becomes an empty array,
            // so its option is written with an empty value.
            string ip = String.Join(",", (string[])mo["IPAddress"] ?? new string[0]);
            string subnet = String.Join(",", (string[])mo["IPSubnet"] ?? new string[0]);
            string gw = String.Join(",", (string[])mo["DefaultIPGateway"] ?? new string[0]);
            string dns = String.Join(",", (string[])mo["DNSServerSearchOrder"] ?? new string[0]);
            sb.AppendFormat("/eth {0} /ip {1} /mask {2} /gw {3} /dns {4}", mo["Index"], ip, subnet, gw, dns);

            // FileMode.Create overwrites an existing file, and FileShare.None keeps other openers
            // out until the writer is disposed.
            using (StreamWriter outfile = new StreamWriter(new FileStream(FileName, FileMode.Create, FileAccess.Write, FileShare.None)))
            {
                outfile.Write("ifconfig " + sb.ToString());
            }

        }


                
        /// <summary>
        /// Joins string-array property values with a space after each one, so {"a","b"} becomes "a
        /// b "; null gives an empty string.
        /// </summary>
        private string ShowWMIArray(object array)
        {
            if (array != null)
            {
                StringBuilder sb = new StringBuilder();
                // The cast expects a string array; any other non-null type throws an
                // InvalidCastException here.
                string[] values = (string[])array;

                foreach (string s in values)
                {
                    sb.Append(s + " ");
                }

                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// Sends the new addresses and masks together in one EnableStatic call; the two lists pair
        /// up by position.
        /// </summary>
        private void setIpAndMask(string ip, string mask)
        {
            string[] ips = splitString(ip);
            string[] masks = splitString(mask);

            ManagementBaseObject setEnableStatic = null;
            ManagementBaseObject newEnableStatic = null;

            Trace.WriteLineIf(Verbose, "Setting static IP to : " + ip);
            Trace.WriteLineIf(Verbose, "Setting static Netmask to : " + mask);

            setEnableStatic = mo.GetMethodParameters("EnableStatic");
            setEnableStatic["IPAddress"] = ips;
            setEnableStatic["SubnetMask"] = masks;
            newEnableStatic = mo.InvokeMethod("EnableStatic", setEnableStatic, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + newEnableStatic["ReturnValue"].ToString());
        }


        /// <summary>
        /// EnableStatic takes addresses and masks together, so the adapter's current masks are sent
        /// back along with the new addresses.
        /// </summary>
        private void setIp(string ip)
        {
            string[] ips = splitString(ip);
            ManagementBaseObject setEnableStatic = null;
            ManagementBaseObject newEnableStatic = null;

            Trace.WriteLineIf(Verbose, "Setting static IP to : " + ip);
            setEnableStatic = mo.GetMethodParameters("EnableStatic");
            setEnableStatic["IPAddress"] = ips;
            // The masks come from the last Get, the one done by InterfaceNumber, not from a fresh
            // read.
            setEnableStatic["SubnetMask"] = getMask();
            newEnableStatic = mo.InvokeMethod("EnableStatic", setEnableStatic, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + newEnableStatic["ReturnValue"].ToString());
        }



        /// <summary>
        /// The mirror of setIp: the current addresses are sent back unchanged alongside the new
        /// masks.
        /// </summary>
        private void setMask(string mask)
        {
            string[] masks = splitString(mask);

            ManagementBaseObject setEnableStatic = null;
            ManagementBaseObject newEnableStatic = null;

            Trace.WriteLineIf(Verbose, "Setting static Netmask to : " + mask);

            setEnableStatic = mo.GetMethodParameters("EnableStatic");
            setEnableStatic["IPAddress"] = getIp();
            setEnableStatic["SubnetMask"] = masks;
            newEnableStatic = mo.InvokeMethod("EnableStatic", setEnableStatic, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + newEnableStatic["ReturnValue"].ToString());
        }


        /// <summary>
        /// Returns null if the adapter reports no subnet; setIp passes that value on as it is.
        /// </summary>
        private string[] getMask()
        {
            return (string[])mo["IPSubnet"];
        }

        private string[] getIp()
        {
            return (string[])mo["IPAddress"];
        }

        /// <summary>
        /// Spaces are removed before splitting on commas, so "a, b" gives {"a","b"}. An empty
        /// string gives one empty element, and a trailing comma adds an empty last element.
        /// </summary>
        private string[] splitString(string str)
        {
            str = str.Replace(" ", "");
            return str.Split(',');
        }

        /// <summary>
        /// Calls EnableDHCP with its parameter object unfilled, and traces only the return code.
        /// </summary>
        private void setIPDhcp()
        {

            ManagementBaseObject setEnableDHCP = null;
            ManagementBaseObject newEnableDHCP = null;
            
                    
            setEnableDHCP = mo.GetMethodParameters("EnableDHCP");
            newEnableDHCP = mo.InvokeMethod("EnableDHCP", setEnableDHCP, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + newEnableDHCP["ReturnValue"].ToString());
        }

        /// <summary>
        /// Calls SetDNSServerSearchOrder without setting the server list, unlike SetDnsServer,
        /// which fills it in.
        /// </summary>
        private void setDnsDhcp()
        {
            ManagementBaseObject setDNS = null;
            ManagementBaseObject newDNS = null;

            
                    
            setDNS = mo.GetMethodParameters("SetDNSServerSearchOrder");
            newDNS = mo.InvokeMethod("SetDNSServerSearchOrder", setDNS, null);
            Trace.WriteLineIf(Verbose, "Return Code : " + newDNS["ReturnValue"].ToString());
            

        }


    }
}
