// Replacement for GallaTor (not served by any registry): GallaTor.Data.SqlServer.BaseSqlServerDapperUpgrader.
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GallaTor.Data.SqlServer;

/// <summary>
/// Brings a database from the version it is at (its extended property DbVersion; none is 0) up
/// through the steps named MigrateXXXXToYYYY of the running assembly, each in its own transaction.
/// </summary>
public abstract class BaseSqlServerDapperUpgrader<TWorker, TUpdater>
  where TWorker : SqlServerDapperWorker
  where TUpdater : BaseSqlServerDapperUpdater
{
  private const string ReadVersionSql = "SELECT CONVERT(int, value) FROM sys.extended_properties WHERE class = 0 AND name = N'DbVersion';";
  private const string WriteVersionSql = """
    IF EXISTS (SELECT 1 FROM sys.extended_properties WHERE class = 0 AND name = N'DbVersion')
      EXEC sys.sp_updateextendedproperty @name = N'DbVersion', @value = @version;
    ELSE
      EXEC sys.sp_addextendedproperty @name = N'DbVersion', @value = @version;
    """;
  private static readonly Regex StepName = new(@"^Migrate(\d{4})To(\d{4})$");

  private readonly string _dbId;
  private readonly IServiceProvider _serviceProvider;
  private readonly int _commandTimeout;
  private readonly VersionDbDictionary _dbDic;

  protected BaseSqlServerDapperUpgrader(string dbId, IServiceProvider serviceProvider, int commandTimeout, VersionDbDictionary dbDic)
  {
    _dbId = dbId;
    _serviceProvider = serviceProvider;
    _commandTimeout = commandTimeout;
    _dbDic = dbDic;
  }

  /// <summary>The assembly that holds the steps.</summary>
  public abstract Assembly DefineRunningAssembly();

  public async Task UpgradeAsync(CancellationToken cancellationToken = default)
  {
    var logger = _serviceProvider.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;
    var dbStore = _serviceProvider.GetRequiredService<DBStore>();
    int version;
    await using (var connection = dbStore.OpenConnection(_dbId))
      version = await connection.ExecuteScalarAsync<int?>(ReadVersionSql, commandTimeout: _commandTimeout) ?? 0;
    _dbDic[_dbId] = version;

    var steps = FindSteps();
    while (steps.TryGetValue(version, out var step))
    {
      CheckRequirements(step.Name, step.Updater);
      await RunStepAsync(step.Name, step.Updater, step.To, dbStore, logger, cancellationToken);
      version = step.To;
      _dbDic[_dbId] = version;
    }
    logger.LogInformation("{Database} is at version {Version}.", _dbId, version);
  }

  private Dictionary<int, (string Name, int To, TUpdater Updater)> FindSteps() =>
    DefineRunningAssembly().GetTypes()
      .Where(type => !type.IsAbstract && typeof(TUpdater).IsAssignableFrom(type) && StepName.IsMatch(type.Name))
      .Select(type => (Match: StepName.Match(type.Name), Updater: (TUpdater)Activator.CreateInstance(type, _serviceProvider)!))
      .Where(step => step.Updater.DbId == _dbId)
      .ToDictionary(step => int.Parse(step.Match.Groups[1].Value), step => (step.Match.Value, int.Parse(step.Match.Groups[2].Value), step.Updater));

  private void CheckRequirements(string stepName, TUpdater updater)
  {
    foreach (var (dbId, needed, requirement) in updater.Requirements)
    {
      bool known = _dbDic.TryGetValue(dbId, out int found);
      if (known && (requirement == DbVersionRequirement.Exact ? found == needed : found >= needed))
        continue;
      throw new InvalidOperationException(
        $"{stepName} needs {dbId} at version {needed}{(requirement == DbVersionRequirement.Exact ? "" : " or later")}, "
        + $"found {(known ? found.ToString() : "no version")}.");
    }
  }

  private async Task RunStepAsync(string stepName, TUpdater updater, int to, DBStore dbStore, ILogger logger, CancellationToken cancellationToken)
  {
    logger.LogInformation("{Step} on {Database}.", stepName, _dbId);
    await using var connection = dbStore.OpenConnection(_dbId);
    await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
    var worker = (TWorker)Activator.CreateInstance(typeof(TWorker), connection, transaction, _commandTimeout)!;
    try
    {
      updater.DB = worker;
      await updater.FillSqlCommandsAsync(cancellationToken);
      foreach (var command in updater.Queue)
      {
        if (command.BulkCopy is not null)
        {
          await worker.BulkCopyAsync(command.BulkCopy, dbStore, logger, cancellationToken);
          continue;
        }
        if (command.WithInfo)
          logger.LogInformation("{Step}: {Line}", stepName, command.Sql!.Trim().Split('\n')[0].TrimEnd());
        await connection.ExecuteAsync(new CommandDefinition(command.Sql!, command.Param, transaction, _commandTimeout, cancellationToken: cancellationToken));
      }
      if (!updater.ExecuteCodeBeforeCommit(worker))
        throw new InvalidOperationException("its code before commit failed");
      await worker.ExecuteAsync(WriteVersionSql, new { version = to });
      await transaction.CommitAsync(cancellationToken);
    }
    catch (Exception e)
    {
      await transaction.RollbackAsync(CancellationToken.None);
      throw new InvalidOperationException($"{stepName} on {_dbId} was rolled back: {e.Message}", e);
    }
  }
}
