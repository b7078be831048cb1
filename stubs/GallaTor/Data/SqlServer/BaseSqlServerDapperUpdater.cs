// Replacement for GallaTor (not served by any registry): GallaTor.Data.SqlServer.BaseSqlServerDapperUpdater,
// the base of an upgrade step; its Enqueue helpers are in BaseSqlServerDapperUpdater.Enqueue.cs.
using Microsoft.Extensions.DependencyInjection;

namespace GallaTor.Data.SqlServer;

/// <summary>
/// One upgrade step of a database: it queues T-SQL batches and bulk copies, which the upgrader
/// runs in order inside the step's transaction.
/// </summary>
public abstract partial class BaseSqlServerDapperUpdater
{
  /// <summary>A queued batch (with its parameters) or bulk copy.</summary>
  internal sealed record QueuedCommand(string? Sql, object? Param = null, bool WithInfo = false, SqlServerQueryBulkCopyParams? BulkCopy = null);

  internal readonly record struct NeighborRequirement(string DbId, int Version, DbVersionRequirement Requirement);

  protected BaseSqlServerDapperUpdater(string dbId, IServiceProvider serviceProvider)
  {
    DbId = dbId;
    ServiceProvider = serviceProvider;
  }

  /// <summary>The id of the database this step upgrades.</summary>
  public string DbId { get; }

  protected IServiceProvider ServiceProvider { get; }

  /// <summary>The worker of the step's connection and transaction, set before the queue is filled.</summary>
  protected internal SqlServerDapperWorker DB { get; internal set; } = null!;

  protected DBStore DBStore => ServiceProvider.GetRequiredService<DBStore>();

  internal List<NeighborRequirement> Requirements { get; } = [];

  internal List<QueuedCommand> Queue { get; } = [];

  /// <summary>The step runs only when the neighbour database is at this version (or later, for Minimum).</summary>
  protected void AddNeighborDbRequirement(string dbId, int version, DbVersionRequirement requirement = DbVersionRequirement.Minimum) =>
    Requirements.Add(new NeighborRequirement(dbId, version, requirement));

  protected internal virtual void FillSqlCommands()
  { }

  protected internal virtual Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
  {
    FillSqlCommands();
    return Task.CompletedTask;
  }

  /// <summary>Runs after the queue, before the commit; false rolls the step back.</summary>
  protected internal virtual bool ExecuteCodeBeforeCommit(DapperDBWorker db) => true;

  protected void Enqueue(string sql) => Queue.Add(new QueuedCommand(sql));

  /// <summary>Like Enqueue, and logs the batch's first line at Information when it runs.</summary>
  protected void EnqueueWithInfo(string sql) => Queue.Add(new QueuedCommand(sql, WithInfo: true));

  protected void EnqueueBulkCopy(SqlServerQueryBulkCopyParams bulkCopyParams) => Queue.Add(new QueuedCommand(null, BulkCopy: bulkCopyParams));

  private void Enqueue(string sql, object param) => Queue.Add(new QueuedCommand(sql, param));
}
