// Stand-in for the production line's PLC: see PlcServer.
using PlcSim;

int port = args.Length > 0 ? int.Parse(args[0]) : 4840;
using var server = new PlcServer(port);
server.MesWrote += (path, value) => Console.WriteLine("MES wrote " + PlcServer.Format(path, value));
server.Start();

Console.WriteLine("PlcSim: stand-in for the production line's PLC, not a real controller.");
Console.WriteLine($"Serving the data blocks of plc.json in namespace {PlcServer.NamespaceIndex} on 127.0.0.1:{server.Port}.");
Console.WriteLine("Commands: set <path> <value>, get <path>; end of input or Ctrl+C ends it.");

while (Console.ReadLine() is { } line)
{
    if (line.Trim() != "")
        Console.WriteLine(server.Execute(line));
}
