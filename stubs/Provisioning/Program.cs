// Stand-in for the provisioning service: see ProvisioningServer.cs.
// Usage: dotnet run --project stubs/Provisioning -- [--port 8089] [--expires SECONDS] COMPANY [COMPANY …]
using Provisioning;

var port = 8089;
var lifetime = TimeSpan.FromMinutes(5);
var companies = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
    else if (args[i] == "--expires" && i + 1 < args.Length) lifetime = TimeSpan.FromSeconds(double.Parse(args[++i]));
    else companies.Add(args[i]);
}
if (companies.Count == 0) companies.Add("PRIRETRA");
using var server = new ProvisioningServer(port, companies, lifetime);
Console.WriteLine($"Provisioning stand-in on {server.PairingsUrl} for {string.Join(", ", companies)}");
Console.WriteLine($"Pending: curl http://127.0.0.1:{port}/admin/pairings");
await Task.Delay(Timeout.Infinite);
