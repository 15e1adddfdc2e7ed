// Runs the SQL Server stand-in by hand:
//   dotnet run --project stubs/SqlServerStandIn -- <port> <schema script> [seed script]
using SqlServerStandIn;

if (args.Length < 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: SqlServerStandIn <port> <schema script> [seed script]");
    return 2;
}

using var server = new TdsServer();
port = server.Start(port, args[1], args.Length > 2 ? args[2] : null);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}; connection string: {server.ConnectionString}");

var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stopped.TrySetResult();
await stopped.Task;
return 0;
