// STAND-IN for ZenveFen's web service. Usage: ZenveFen.StandIn <port> [data folder]
using ZenveFen.StandIn;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string dataDir = args.Length > 1 ? Path.GetFullPath(args[1]) : AppContext.BaseDirectory;
using var server = new StandInServer(port, dataDir);
server.Start();
Console.WriteLine($"ZenveFen stand-in web service on http://localhost:{port}/ (data: {dataDir}); set TD_API_BASE_URL to it. Ctrl+C stops it.");
Thread.Sleep(Timeout.Infinite);
