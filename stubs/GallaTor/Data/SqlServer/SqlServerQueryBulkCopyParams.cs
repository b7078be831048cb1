// Replacement for GallaTor (not served by any registry): GallaTor.Data.SqlServer.SqlServerQueryBulkCopyParams.
using Microsoft.Data.SqlClient;

namespace GallaTor.Data.SqlServer;

/// <summary>A copy of the rows a query reads in a source database into a table of the step's database.</summary>
public class SqlServerQueryBulkCopyParams
{
  public string SourceDBId { get; set; } = "";
  public string SourceSqlCountCommand { get; set; } = "";
  public string SourceSqlReaderCommand { get; set; } = "";
  public string DestinationTableName { get; set; } = "";
  public int BatchSize { get; set; }
  public int NotifyAfter { get; set; }
  public int TimeOut { get; set; }
  public SqlBulkCopyOptions Options { get; set; }
}
