// Replacement for GallaTor (not served by any registry): GallaTor.Data.DBStore.
using System.Data.Common;

namespace GallaTor.Data;

/// <summary>
/// The databases a host knows, by database id: each one's name on the server, and how to open a
/// connection to it (given that name).
/// </summary>
public class DBStore(IReadOnlyDictionary<string, string> databaseNames, Func<string, DbConnection> createConnection)
{
  public string DatabaseName(string dbId) => databaseNames[dbId];

  public DbConnection OpenConnection(string dbId)
  {
    var connection = createConnection(DatabaseName(dbId));
    connection.Open();
    return connection;
  }
}
