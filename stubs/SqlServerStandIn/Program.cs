// Stand-in for SQL Server in this project's runs and tests (see the README): not Microsoft's code.
// A TDS listener on a loopback port that logs a client in with its PostgreSQL user, password and
// database, translates the T-SQL that RalriDor's SourceSqlServer sends, runs it on PostgreSQL and
// answers with TDS result sets under SQL Server type names.
//
// Settings: SQLSERVER_STANDIN_PORT (default 14330) and SQLSERVER_STANDIN_PG, the Npgsql connection
// string of the PostgreSQL server (default Host=127.0.0.1;Port=5432); the login supplies the rest.
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var port = int.TryParse(Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_PORT"), out var p) ? p : 14330;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        await using (var session = new TdsSession(client.GetStream()))
        {
            try { await session.RunAsync(); }
            catch (Exception ex) when (ex is IOException or EndOfStreamException or SocketException) { }
        }
    });
}
