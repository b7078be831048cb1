// Runs InfraElevageDataUpgrader as a host would, on the SQL Server stand-in, then prints the
// version reached and every statement the stand-in was sent.
using GallaTor.Data;

using Lordaren.Core.Data;
using Lordaren.InfraElevage.Data;

using Microsoft.Extensions.DependencyInjection;

using SqlServerStandIn;

using UpgradeInfraElevage;

var server = new StandInServer();
ExampleSeeds.Fill(server);
using var host = InfraElevageHost.Build(args, server);
var versions = host.Services.GetRequiredService<VersionDbDictionary>();

int exitCode = 0;
try
{
  await new InfraElevageDataUpgrader(versions, host.Services).UpgradeAsync();
}
catch (Exception e)
{
  Console.Error.WriteLine($"The upgrade failed: {e.Message}");
  exitCode = 1;
}

foreach (var entry in server.Journal)
  Console.WriteLine(entry);
Console.WriteLine($"InfraElevage is at version {versions.GetValueOrDefault(LordarenDatabases.InfraElevage)}.");
return exitCode;
