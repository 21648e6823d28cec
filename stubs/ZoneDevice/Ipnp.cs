// STAND-IN, not the product: the IPNP side of the stand-in zone (see Zone.cs). Through the project's
// own Eldelin.IPNP it opens an endpoint on the zone's address, announces the zone every few seconds
// with the DiscoveryItem and QueryResponseItem keys the tracker reads, and answers the app's
// configuration requests from the values in Config.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Eldelin.IPNP;

namespace ZoneDevice
{
    public partial class Zone
    {
        public readonly Device DeviceId = new Device(Guid.NewGuid());
        Endpoint ipnp;
        Timer announcer;
        volatile bool rebooting;

        /// <summary>Device type and configuration type named by Settings.Type (e.g. Solo, M251, ID40).</summary>
        Device DeviceType =>
            (Device?)typeof(Devices).GetField(Settings.Type)?.GetValue(null) ?? (Settings.Type.EndsWith("AudioEndpoint") ? Devices.AudioEndpoint : Devices.Goer);

        Guid ConfigType => (Guid)typeof(ConfigurationType).GetField(Settings.Type).GetValue(null);

        /// <summary>The keys of the announcement; queries by name read them too.</summary>
        Dictionary<string, string> Announced() => new Dictionary<string, string>
        {
            ["model"] = Settings.Model,
            ["configuration_type"] = ConfigType.ToString(),
            ["display_version"] = Settings.Version,
            ["update_version"] = Settings.UpdateVersion.ToString(),
            ["system_version"] = Settings.Version,
            ["zone_name"] = Settings.Name,
            ["descriptive_name"] = $"{Settings.Model} {Settings.Name}",
            ["tcp_port"] = Port.ToString(),
        };

        void StartIpnp()
        {
            if (Settings.AnnounceTo == null)
                return;
            ipnp = new Endpoint();
            ipnp.AddDeviceID(DeviceId);
            ipnp.IncomingMessage += Incoming;
            ipnp.Start(new Serial(Settings.Serial), new IPEndPoint(IPAddress.Parse(Settings.Address), Settings.IpnpPort), IPEndPoint.Parse(Settings.AnnounceTo));
            Console.WriteLine($"{Settings.Address}: IPNP on {ipnp.LocalEndPoint}, announcing to {Settings.AnnounceTo} as {Settings.Type}, serial {Settings.Serial}");
            announcer = new Timer(_ => Announce(), null, 0, Settings.AnnounceSeconds * 1000);
        }

        void StopIpnp()
        {
            announcer?.Dispose();
            ipnp?.Close();
        }

        void Announce()
        {
            if (rebooting)
                return;
            var q = new QueryResponseItem();
            lock (Lock)
                foreach (var kv in Announced())
                    q.SetResponse(kv.Key, kv.Value);
            try { ipnp.Broadcast(DeviceId, new Items(new DiscoveryItem(DeviceId, DeviceType, Settings.UpdateVersion), q)); }
            catch (ObjectDisposedException) { } // stopped meanwhile
        }

        void Incoming(Guid tid, IPAddress from, Serial serial, Device src, Device dest, Items items)
        {
            var reply = new Items();
            var after = new List<string>();
            foreach (var item in items)
            {
                if (item is QueryItem query)
                {
                    Console.WriteLine($"{Settings.Address} <- IPNP {from}: query {string.Join(" ", query.Names)}");
                    var r = new QueryResponseItem();
                    foreach (var kv in ConfigQuery(query.Names))
                        r.SetResponse(kv.Key, kv.Value);
                    reply.Add(r);
                }
                else if (item is CommandItem cmd)
                {
                    var param = cmd.Params.ToDictionary(kv => kv.Key, kv => Encoding.UTF8.GetString(kv.Value));
                    Console.WriteLine($"{Settings.Address} <- IPNP {from}: {cmd.Command} {string.Join(" ", param.Select(kv => kv.Key + "=" + kv.Value))}");
                    var r = new CommandResponseItem();
                    foreach (var kv in ConfigCommand(cmd.Command, param))
                        r.SetResponse(kv.Key, kv.Value);
                    reply.Add(r);
                    after.Add(cmd.Command);
                }
            }
            Console.WriteLine($"{Settings.Address} -> IPNP {from}: {reply.Count} answer(s)");
            ipnp.Respond(tid, DeviceId, serial, src, reply);
            if (after.Contains("shutdown"))
                new Thread(Stop).Start();
            else if (after.Contains("reboot"))
                new Thread(Reboot).Start();
        }

        /// <summary>
        /// Goes away for Settings.RebootSeconds: no announcements, the app's links dropped after
        /// !ARV; comes back with the menus last stored.
        /// </summary>
        void Reboot()
        {
            rebooting = true;
            Console.WriteLine($"{Settings.Address}: rebooting");
            StopTcp();
            Thread.Sleep(Settings.RebootSeconds * 1000);
            lock (Lock)
                Menus.ForEach(m => m.Raw = m.Stored);
            StartTcp();
            rebooting = false;
        }
    }
}
