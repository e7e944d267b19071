// STAND-IN: the unit stand-in as a program (see Unit.cs). Starts what its options ask for, prints
// what it listens on and runs until it is stopped.
using System;
using System.Net;
using System.Threading;

namespace UnitStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            var address = IPAddress.Loopback;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--address") address = IPAddress.Parse(args[i + 1]);
            var unit = new Unit(address);
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--address": i++; break;
                    case "--edit-port": Console.WriteLine("edit      {0}:{1}", address, unit.StartEdit(int.Parse(value))); i++; break;
                    case "--status-port": Console.WriteLine("status    {0}:{1}", address, unit.StartStatus(int.Parse(value))); i++; break;
                    case "--firmware-port": Console.WriteLine("firmware  {0}:{1}", address, unit.StartFirmware(int.Parse(value))); i++; break;
                    case "--ftp":
                        try { unit.StartFtp(); }
                        catch (InvalidOperationException e) { Console.Error.WriteLine(e.Message); return 1; }
                        Console.WriteLine("ftp       {0}:21 over {1}", address, unit.FtpRoot);
                        break;
                    case "--ip-setup": unit.StartIpSetup(); Console.WriteLine("ip setup  udp *:{0}", Unit.IpSetupPort); break;
                    case "--refuse-pc": unit.PCConnectionAllowed = false; break;
                    case "--also":
                        {
                            // --also IP[/MASK[/GATEWAY]]: another unit that answers searches
                            string[] parts = value.Split('/');
                            var other = unit.AddUnit(IPAddress.Parse(parts[0]),
                                IPAddress.Parse(parts.Length > 1 ? parts[1] : "255.255.255.0"),
                                IPAddress.Parse(parts.Length > 2 ? parts[2] : "0.0.0.0"));
                            Console.WriteLine("unit      {0} {1:X12}", other.Address, other.Mac);
                            i++;
                            break;
                        }
                    default:
                        Console.Error.WriteLine("usage: Unit.exe [--address IP] [--edit-port N] [--status-port N] [--firmware-port N] [--ftp] [--ip-setup] [--also IP[/MASK[/GW]]]... [--refuse-pc]");
                        return 2;
                }
            }
            Console.WriteLine("unit      {0} {1:X12}", address, unit.Units[0].Mac);
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
