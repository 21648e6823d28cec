// STAND-IN, not the product: the configuration values of the stand-in zone (see Zone.cs) and the
// answers to the configuration requests the app sends over IPNP (config_list, config_validate,
// config_set, the transaction commands and queries by name). Values are kept as they are given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZoneDevice
{
    public partial class Zone
    {
        /// <summary>The keys config_list reports, per configuration type.</summary>
        static readonly Dictionary<string, string[]> ListKeys = new Dictionary<string, string[]>
        {
            ["Solo"] = new[] { "dhcp", "ip", "netmask", "dns", "gateway", "enable_fixedanalogvolume", "enable_force1x" },
            ["ID40"] = new[] { "dhcp", "ip", "netmask", "dns", "gateway" },
            ["SourceAudioEndpoint"] = new[] { "enable_fixedvolume" },
            ["RMEAudioEndpoint"] = new[] { "enable_fixedvolume", "enable_dts" },
            ["ValbedorAudioEndpoint"] = new[] { "enable_dts", "enable_force1x", "enable_valbedorintegration", "valbedor_systemaddr", "valbedor_productaddr", "valbedor_sourcenum", "enable_fixedvolume" },
            ["MC200AudioEndpoint"] = new[] { "enable_dts", "enable_direct", "enable_fixedanalogvolume", "enable_force1x", "enable_valbedorintegration", "valbedor_systemaddr", "valbedor_productaddr", "valbedor_sourcenum" },
        };

        /// <summary>Every setting the unit holds, by name ("1" = on).</summary>
        public readonly Dictionary<string, string> Config = new Dictionary<string, string>();

        void InitConfig()
        {
            foreach (var k in new[] { "dhcp", "ip", "netmask", "dns", "gateway", "enable_fixedanalogvolume", "enable_force1x", "enable_fixedvolume",
                "enable_dts", "enable_direct", "enable_valbedorintegration", "valbedor_systemaddr", "valbedor_productaddr", "valbedor_sourcenum",
                "runbroker", "diskless", "runnas" })
                Config[k] = "0";
            Config["dhcp"] = "1";
            Config["ip"] = Settings.Address;
            Config["netmask"] = "255.0.0.0";
            Config["dns"] = Config["gateway"] = "127.0.0.1";
            Config["valbedor_systemaddr"] = Config["valbedor_productaddr"] = "1";
        }

        /// <summary>"OK", or why the value can't be taken.</summary>
        string Check(string key, string value)
        {
            if (!Config.ContainsKey(key))
                return "Unknown setting";
            switch (key)
            {
                case "ip":
                case "netmask":
                case "dns":
                case "gateway":
                    var parts = value.Split('.');
                    return parts.Length == 4 && parts.All(p => byte.TryParse(p, out _)) ? "OK" : "Not an IPv4 address";
                case "valbedor_systemaddr":
                case "valbedor_productaddr":
                    return int.TryParse(value, out var a) && a >= 1 && a <= 8 ? "OK" : "Must be 1 to 8";
                case "valbedor_sourcenum":
                    return int.TryParse(value, out var n) && n >= 0 && n <= 12 ? "OK" : "Must be 0 to 12";
                default:
                    return value == "0" || value == "1" ? "OK" : "Must be 0 or 1";
            }
        }

        /// <summary>
        /// Answers one configuration command; the result is the reply's name/value pairs. reboot and
        /// shutdown are left to the caller, which answers first.
        /// </summary>
        public Dictionary<string, string> ConfigCommand(string command, IDictionary<string, string> param)
        {
            var r = new Dictionary<string, string>();
            lock (Lock)
            {
                switch (command)
                {
                    case "config_list":
                        foreach (var k in ListKeys.TryGetValue(Settings.Type, out var keys) ? keys : Config.Keys.ToArray())
                            r[k] = Config[k];
                        return r;
                    case "config_validate":
                    case "config_set":
                        foreach (var kv in param)
                            r[kv.Key] = Check(kv.Key, kv.Value);
                        if (command == "config_set" && r.Values.All(v => v == "OK"))
                            foreach (var kv in param)
                                Config[kv.Key] = kv.Value;
                        return r;
                    case "set_dhcp":
                        Config["dhcp"] = "1";
                        break;
                    case "set_static_ip":
                        if (param.Any(kv => Check(kv.Key, kv.Value) != "OK"))
                        {
                            r["status"] = "error";
                            return r;
                        }
                        Config["dhcp"] = "0";
                        foreach (var kv in param)
                            Config[kv.Key] = kv.Value;
                        break;
                    case "run_broker":
                    case "dont_run_broker":
                        Config["runbroker"] = command.StartsWith("run") ? "1" : "0";
                        break;
                    case "run_diskless":
                    case "dont_run_diskless":
                        Config["diskless"] = command.StartsWith("run") ? "1" : "0";
                        break;
                    case "set_registry":
                        Config[param["name"]] = param["value"];
                        break;
                    case "del_registry":
                        Config.Remove(param["name"]);
                        break;
                    case "reboot":
                    case "shutdown":
                        break;
                    default:
                        r["status"] = "error";
                        return r;
                }
            }
            r["status"] = "ok";
            return r;
        }

        /// <summary>
        /// Answers a query by name from the settings and the announced keys; a name the unit
        /// doesn't hold gets an empty value.
        /// </summary>
        public Dictionary<string, string> ConfigQuery(IEnumerable<string> names)
        {
            lock (Lock)
            {
                var announced = Announced();
                return names.Distinct().ToDictionary(n => n, n => Config.TryGetValue(n, out var v) || announced.TryGetValue(n, out v) ? v : "");
            }
        }
    }
}
