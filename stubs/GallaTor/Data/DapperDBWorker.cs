// Replacement for GallaTor (not served by any registry): GallaTor.Data.DapperDBWorker.
using System.Data;
using System.Data.Common;
using Dapper;

namespace GallaTor.Data;

/// <summary>
/// One open connection and its transaction: every call goes through Dapper on that transaction,
/// with the upgrader's command timeout.
/// </summary>
public class DapperDBWorker(DbConnection connection, DbTransaction transaction, int commandTimeout)
{
  public DbConnection Connection { get; } = connection;
  public DbTransaction Transaction { get; } = transaction;
  public int CommandTimeout { get; } = commandTimeout;

  public IEnumerable<T> Query<T>(string sql, object? param = null) =>
    Connection.Query<T>(sql, param, Transaction, commandTimeout: CommandTimeout);

  public Task<T?> ExecuteScalarAsync<T>(string sql, object? param = null) =>
    Connection.ExecuteScalarAsync<T>(sql, param, Transaction, CommandTimeout);

  public Task<int> ExecuteAsync(string sql, object? param = null) =>
    Connection.ExecuteAsync(sql, param, Transaction, CommandTimeout);

  public DataTable GetDataTable(string sql, object? param = null)
  {
    var table = new DataTable();
    using var reader = Connection.ExecuteReader(sql, param, Transaction, CommandTimeout);
    table.Load(reader);
    return table;
  }
}
