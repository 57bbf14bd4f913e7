// Stand-in for the map server, background tile server and NTRIP caster, run on its own:
//   Stubs.Server [port=8080] [dataDir=serverdata] [ntripPort=2101]
// serves on 127.0.0.1 and writes the sample data into dataDir on first start.
using System.Runtime.InteropServices;
using ServerStandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
string dataDir = args.Length > 1 ? args[1] : "serverdata";
int ntripPort = args.Length > 2 ? int.Parse(args[2]) : 2101;
using (ServerHost host = ServerHost.Start(port, dataDir, ntripPort))
{
    Console.WriteLine("Map and tile server on " + host.Url + ", NTRIP caster on port " + host.NtripPort + ", data in " + host.DataDir);
    Console.WriteLine("Settings: domain " + host.Url + ", tile server " + host.Url + "; Ctrl+C stops.");
    ManualResetEventSlim stop = new ManualResetEventSlim();
    using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
    using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
    stop.Wait();
}
