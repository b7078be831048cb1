// Stand-in for SQL Server: the ADO.NET connection, command and transaction over a StandInServer.
// The async members are ADO.NET's defaults, which complete at once.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.SqlClient;

namespace SqlServerStandIn;

public sealed class StandInConnection(StandInServer server, string database) : DbConnection
{
  private ConnectionState _state = ConnectionState.Closed;

  internal StandInServer Server => server;

  [AllowNull]
  public override string ConnectionString { get; set; } = $"Database={database}";
  public override string Database => database;
  public override string DataSource => nameof(StandInServer);
  public override string ServerVersion => "16.00.0000";
  public override ConnectionState State => _state;

  /// <summary>
  /// Always throws here, whereas SqlConnection switches to the named database.
  /// </summary>
  public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
  public override void Open() => _state = ConnectionState.Open;
  public override void Close() => _state = ConnectionState.Closed;

  /// <summary>Writes the rows of <paramref name="rows"/> into a table, as SqlBulkCopy does on SQL Server.</summary>
  public int BulkCopy(string destinationTableName, SqlBulkCopyOptions options, IDataReader rows) =>
    server.BulkCopy(database, destinationTableName, options, rows);

  protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
  {
    server.Record(new JournalEntry(database, "BEGIN TRANSACTION"));
    return new StandInTransaction(this, isolationLevel);
  }

  protected override DbCommand CreateDbCommand() => new StandInCommand { Connection = this };
}

public sealed class StandInTransaction(StandInConnection connection, IsolationLevel isolationLevel) : DbTransaction
{
  public override IsolationLevel IsolationLevel => isolationLevel;
  protected override DbConnection DbConnection => connection;

  /// <summary>
  /// Commit and Rollback only record an entry and may be called again, whereas SqlTransaction
  /// throws once it has completed.
  /// </summary>
  public override void Commit() => connection.Server.Record(new JournalEntry(connection.Database, "COMMIT"));
  public override void Rollback() => connection.Server.Record(new JournalEntry(connection.Database, "ROLLBACK"));
}

public sealed class StandInCommand : DbCommand
{
  // SqlParameterCollection has no public constructor: a SqlCommand lends its own.
  private readonly SqlParameterCollection _parameters = new SqlCommand().Parameters;

  [AllowNull]
  public override string CommandText { get; set; } = "";
  public override int CommandTimeout { get; set; } = 30;
  public override CommandType CommandType { get; set; } = CommandType.Text;
  public override bool DesignTimeVisible { get; set; }
  public override UpdateRowSource UpdatedRowSource { get; set; }
  protected override DbConnection? DbConnection { get; set; }
  protected override DbParameterCollection DbParameterCollection => _parameters;
  protected override DbTransaction? DbTransaction { get; set; }

  public override void Cancel() { }
  public override void Prepare() { }
  protected override DbParameter CreateDbParameter() => new SqlParameter();

  /// <summary>
  /// Returns 1 for any statement, whereas SqlCommand returns the number of rows affected.
  /// </summary>
  public override int ExecuteNonQuery() { Run(); return 1; }

  public override object? ExecuteScalar()
  {
    var rows = Run();
    return rows.Rows.Count == 0 ? null : rows.Rows[0][0];
  }

  protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new DataTableReader(Run());

  private DataTable Run()
  {
    var connection = (StandInConnection)(DbConnection ?? throw new InvalidOperationException("The command has no connection."));
    return connection.Server.Run(connection.Database, CommandText, _parameters.Cast<SqlParameter>());
  }
}
