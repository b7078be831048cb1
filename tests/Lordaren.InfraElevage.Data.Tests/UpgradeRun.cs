using GallaTor.Data;

using Lordaren.InfraElevage.Data;

using Microsoft.Extensions.DependencyInjection;

using SqlServerStandIn;

using UpgradeInfraElevage;

namespace Lordaren.InfraElevage.Data.Tests;

/// <summary>
/// One run of the upgrader as the example host joins it, on a stand-in of its own: the test's
/// seeds first (the first seed that fits answers), then the example's.
/// </summary>
internal sealed class UpgradeRun
{
  private UpgradeRun(StandInServer server, VersionDbDictionary versions, Exception? error)
  {
    Server = server;
    Versions = versions;
    Error = error;
  }

  public StandInServer Server { get; }
  public VersionDbDictionary Versions { get; }
  public Exception? Error { get; }

  public static async Task<UpgradeRun> StartAsync(string[]? args = null, Action<StandInServer>? seed = null,
    Func<IServiceProvider, IServiceProvider>? services = null, Action<VersionDbDictionary>? neighbours = null)
  {
    var server = new StandInServer();
    seed?.Invoke(server);
    ExampleSeeds.Fill(server);
    using var host = InfraElevageHost.Build(["--environment", "Development", .. args ?? []], server);
    var versions = host.Services.GetRequiredService<VersionDbDictionary>();
    neighbours?.Invoke(versions);
    Exception? error = null;
    try
    {
      await new InfraElevageDataUpgrader(versions, services?.Invoke(host.Services) ?? host.Services).UpgradeAsync();
    }
    catch (Exception e)
    {
      error = e;
    }
    return new UpgradeRun(server, versions, error);
  }

  /// <summary>The transactions on InfraElevage in their order, each from its BEGIN to its COMMIT or ROLLBACK.</summary>
  public List<List<JournalEntry>> Transactions()
  {
    var transactions = new List<List<JournalEntry>>();
    foreach (var entry in Server.Journal)
    {
      if (entry.Text == "BEGIN TRANSACTION")
        transactions.Add([]);
      else if (transactions.Count > 0)
        transactions[^1].Add(entry);
    }
    return transactions;
  }

  /// <summary>The statements of the transaction of the step that starts at <paramref name="from"/> (in a run from 0).</summary>
  public List<string> Step(int from) => Transactions()[from].Select(e => e.Text).ToList();

  /// <summary>The versions written into DbVersion, in order.</summary>
  public List<object?> VersionsWritten() =>
    Server.Journal.Where(e => e.Text.Contains("N'DbVersion', @value = @version")).Select(e => e.Parameters["version"]).ToList();
}
