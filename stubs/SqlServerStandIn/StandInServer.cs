// Stand-in for SQL Server, which does not run on these machines: one in-memory server that answers
// reads from its seeds, accepts every other statement as one row affected, refuses what SQL
// Server's own T-SQL parser (ScriptDom) rejects, and journals everything it is sent.
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>
/// One journaled event: a statement with its parameters, a bulk copy with its rows, or BEGIN,
/// COMMIT and ROLLBACK. Refusal holds the parser's message when the statement was refused.
/// </summary>
public sealed record JournalEntry(string Database, string Text)
{
  public IReadOnlyDictionary<string, object?> Parameters { get; init; } = new Dictionary<string, object?>();
  public string? BulkDestination { get; init; }
  public SqlBulkCopyOptions BulkOptions { get; init; }
  public IReadOnlyList<object?[]> Rows { get; init; } = [];
  public string? Refusal { get; init; }

  public override string ToString() =>
    $"[{Database}] {Text}"
    + string.Concat(Parameters.Select(p => $"{Environment.NewLine}    {p.Key} = {p.Value ?? "NULL"}"))
    + string.Concat(Rows.Select(r => $"{Environment.NewLine}    ({string.Join(", ", r.Select(v => v ?? "NULL"))})"))
    + (Refusal is null ? "" : $"{Environment.NewLine}    REFUSED: {Refusal}");
}

/// <summary>The error a refused statement raises, as SQL Server raises its own.</summary>
public sealed class StandInException(string message) : System.Data.Common.DbException(message);

public sealed class StandInServer
{
  private readonly List<(string Database, string Text, DataTable Rows)> _seeds = [];
  private readonly List<JournalEntry> _journal = [];

  public IReadOnlyList<JournalEntry> Journal { get { lock (_journal) return [.. _journal]; } }

  /// <summary>Answers the reads of <paramref name="database"/> whose text holds <paramref name="sql"/>.</summary>
  public void Seed(string database, string sql, DataTable rows) => _seeds.Add((database, Fold(sql), rows));

  public StandInConnection CreateConnection(string database) => new(this, database);

  internal void Record(JournalEntry entry) { lock (_journal) _journal.Add(entry); }

  /// <summary>Checks and journals one statement; a read gets the rows of its first seed, or none.</summary>
  internal DataTable Run(string database, string text, IEnumerable<SqlParameter> parameters)
  {
    var parameterValues = parameters.ToDictionary(p => p.ParameterName, p => p.Value is DBNull ? null : p.Value);
    new TSql180Parser(true).Parse(new StringReader(text), out IList<ParseError> errors);
    string? refusal = errors.Count == 0 ? null : $"Line {errors[0].Line}: {errors[0].Message}";
    Record(new JournalEntry(database, text) { Parameters = parameterValues, Refusal = refusal });
    if (refusal is not null)
      throw new StandInException(refusal);
    string folded = Fold(text);
    var seed = _seeds.FirstOrDefault(s => s.Database == database && folded.Contains(s.Text, StringComparison.Ordinal));
    return seed.Rows?.Copy() ?? new DataTable();
  }

  /// <summary>The bulk entry: journals every row that <paramref name="rows"/> holds.</summary>
  internal int BulkCopy(string database, string destinationTableName, SqlBulkCopyOptions options, IDataReader rows)
  {
    var copied = new List<object?[]>();
    while (rows.Read())
    {
      var values = new object[rows.FieldCount];
      rows.GetValues(values);
      copied.Add(values.Select(v => v is DBNull ? null : v).ToArray());
    }
    Record(new JournalEntry(database, $"BULK COPY INTO {destinationTableName} WITH ({options})")
      { BulkDestination = destinationTableName, BulkOptions = options, Rows = copied });
    return copied.Count;
  }

  private static string Fold(string text) => Regex.Replace(text, @"\s+", " ").Trim();
}
