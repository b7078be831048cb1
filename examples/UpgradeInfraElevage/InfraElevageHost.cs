/*
 * Builds the generic host for the upgrade: configuration supplies SystemSettings, the DbVersions
 * map and the database names, and DBStore takes its connections from the given StandInServer.
 */
using GallaTor.Data;

using Lordaren.Core.Security;
using Lordaren.InfraElevage.Process.Repositories;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using SqlServerStandIn;

namespace UpgradeInfraElevage;

/// <summary>
/// The host's part: the services that InfraElevageDataUpgrader asks for, over the SQL Server
/// stand-in.
/// </summary>
public static class InfraElevageHost
{
  public static IHost Build(string[] args, StandInServer server)
  {
    // The content root is the binaries' folder, so the settings files are found wherever the
    // process starts; arguments such as --environment still apply.
    var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
    builder.Services.Configure<SystemSettings>(builder.Configuration.GetSection("SystemSettings"));

    var versions = new VersionDbDictionary();
    foreach (var neighbour in builder.Configuration.GetSection("DbVersions").GetChildren())
      versions[neighbour.Key] = int.Parse(neighbour.Value!);
    builder.Services.AddSingleton(versions);

    var databaseNames = builder.Configuration.GetSection("Databases").GetChildren().ToDictionary(d => d.Key, d => d.Value!);
    builder.Services.AddSingleton(new DBStore(databaseNames, server.CreateConnection));
    builder.Services.AddTransient<IJobSchedulesRepository, JobSchedulesRepository>();
    return builder.Build();
  }
}
