using System;
using System.Collections.Generic;
using System.Linq;

namespace RENLALIO.Tools.IfConfig
{
    class Program
    {
        const string Usage = "Use: ifconfig [/v] (/list | /all | /eth N [/ip IP[,IP..]] [/mask MASK[,MASK..]] [/gw GW[,GW..]] [/dns DNS[,DNS..]] [/dhcp Full|IPAddress|Dns] [/dump FILE] [/info])";
        static readonly string[] Switches = { "/v", "/list", "/all", "/info" };
        static readonly string[] ValueOptions = { "/eth", "/ip", "/mask", "/gw", "/dns", "/dhcp", "/dump" };

        static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                string option = args[i].ToLowerInvariant();
                if (Switches.Contains(option))
                {
                    options[option] = null;
                }
                else if (ValueOptions.Contains(option) && i + 1 < args.Length)
                {
                    options[option] = args[++i];
                }
                else
                {
                    Console.WriteLine(Usage);
                    return;
                }
            }
            bool verbose = options.Remove("/v");
            // Either /list or /all alone, or /eth with its changes.
            bool listOrAll = options.ContainsKey("/list") || options.ContainsKey("/all");
            if (options.ContainsKey("/eth") ? listOrAll : !(listOrAll && options.Count == 1))
            {
                Console.WriteLine(Usage);
                return;
            }
            IPConfig config = new IPConfig();
            config.Verbose = verbose;
            try
            {
                string value, ip, mask;
                if (options.ContainsKey("/list"))
                {
                    config.ShowInterfaces();
                }
                else if (options.ContainsKey("/all"))
                {
                    config.ShowAllInterfacesShortInfo();
                }
                else
                {
                    config.InterfaceNumber = int.Parse(options["/eth"]);
                    if (options.TryGetValue("/dump", out value))
                    {
                        config.DumpConfig(value);
                    }
                    // The non-short-circuit | reads both options, so ip and mask are always set.
                    if (options.TryGetValue("/ip", out ip) | options.TryGetValue("/mask", out mask))
                    {
                        config.SetAddress(ip ?? string.Empty, mask ?? string.Empty);
                    }
                    if (options.TryGetValue("/gw", out value))
                    {
                        config.SetGateway(value);
                    }
                    if (options.TryGetValue("/dns", out value))
                    {
                        config.SetDnsServer(value);
                    }
                    if (options.TryGetValue("/dhcp", out value))
                    {
                        config.SetDhcp((IPConfig.DhcpLevel)Enum.Parse(typeof(IPConfig.DhcpLevel), value, true));
                    }
                    if (options.ContainsKey("/info"))
                    {
                        config.ShowInterfaceInfo();
                    }
                    else
                    {
                        config.ShowInterfaceInfoShort();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception was thrown!: " + ex.Message);
            }
        }
    }
}
