// STAND-IN, not the product: starts one stand-in network zone (see Zone.cs), e.g.
//   dotnet run --project stubs/ZoneDevice -- --address 127.0.0.2 --model 251 --type Solo --name "Living Room"
using System;
using System.Threading;

namespace ZoneDevice
{
    static class Program
    {
        static int Main(string[] args)
        {
            var s = new ZoneSettings();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                var v = args[i + 1];
                switch (args[i])
                {
                    case "--address": s.Address = v; break;
                    case "--port": s.Port = int.Parse(v); break;
                    case "--model": s.Model = v; break;
                    case "--type": s.Type = v; break;
                    case "--name": s.Name = v; break;
                    case "--host-product": s.HostProduct = v; break;
                    case "--version": s.Version = v; break;
                    case "--serial": s.Serial = v; break;
                    case "--update-version": s.UpdateVersion = int.Parse(v); break;
                    case "--ipnp-port": s.IpnpPort = int.Parse(v); break;
                    case "--announce-to": s.AnnounceTo = v == "none" ? null : v; break;
                    default:
                        Console.Error.WriteLine("options: --address --port --model --type --name --host-product --version --serial --update-version --ipnp-port --announce-to <ip:port|none>");
                        return 2;
                }
            }
            var zone = new Zone(s);
            zone.Start();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (o, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            zone.Stop();
            return 0;
        }
    }
}
