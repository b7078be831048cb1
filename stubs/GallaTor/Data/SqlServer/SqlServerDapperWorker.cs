// Replacement for GallaTor (not served by any registry): GallaTor.Data.SqlServer.SqlServerDapperWorker.
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using SqlServerStandIn;

namespace GallaTor.Data.SqlServer;

/// <summary>A DapperDBWorker on SQL Server, which adds the bulk copy.</summary>
public class SqlServerDapperWorker(DbConnection connection, DbTransaction transaction, int commandTimeout)
  : DapperDBWorker(connection, transaction, commandTimeout)
{
  /// <summary>
  /// Reads the source query in its own database and writes its rows into the destination table,
  /// inside this worker's transaction: through SqlBulkCopy on SQL Server, through the stand-in's
  /// bulk entry on the stand-in.
  /// </summary>
  public async Task BulkCopyAsync(SqlServerQueryBulkCopyParams copy, DBStore dbStore, ILogger logger, CancellationToken cancellationToken = default)
  {
    await using var source = dbStore.OpenConnection(copy.SourceDBId);
    long count = await source.ExecuteScalarAsync<long>(copy.SourceSqlCountCommand, commandTimeout: CommandTimeout);
    logger.LogInformation("Copying {Count} rows from {Source} into {Destination}.", count, copy.SourceDBId, copy.DestinationTableName);
    await using var reader = await source.ExecuteReaderAsync(copy.SourceSqlReaderCommand, commandTimeout: CommandTimeout);
    if (Connection is StandInConnection standIn)
    {
      int copied = standIn.BulkCopy(copy.DestinationTableName, copy.Options, reader);
      logger.LogInformation("{Copied} rows copied into {Destination}.", copied, copy.DestinationTableName);
      return;
    }
    using var bulkCopy = new SqlBulkCopy((SqlConnection)Connection, copy.Options, (SqlTransaction)Transaction)
    {
      DestinationTableName = copy.DestinationTableName,
      BatchSize = copy.BatchSize,
      NotifyAfter = copy.NotifyAfter,
      BulkCopyTimeout = copy.TimeOut
    };
    bulkCopy.SqlRowsCopied += (_, e) => logger.LogInformation("{Copied} rows copied into {Destination}.", e.RowsCopied, copy.DestinationTableName);
    await bulkCopy.WriteToServerAsync(reader, cancellationToken);
  }
}
