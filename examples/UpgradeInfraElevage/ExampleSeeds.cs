/*
 * Registers fixed result tables on a StandInServer, each keyed by a database and a query text, so
 * the upgrade steps' reads get known rows. Fill seeds the legacy applications and users in EdeOld,
 * with count rows derived from them. In InfraElevage it seeds the AD user ids with fixed GUIDs,
 * the 'system' login's id and two deletion statements. Table builds each of these DataTables.
 */
using System.Data;

using Lordaren.Core.Data;

using SqlServerStandIn;

namespace UpgradeInfraElevage;

/// <summary>
/// A few rows for the stand-in to answer the steps' reads with: legacy applications and users in
/// EdeOld, and the AD users, the 'system' user and two deletion statements in InfraElevage.
/// </summary>
public static class ExampleSeeds
{
  /// <summary>
  /// The GUIDs returned for AD users 1 and 19 in InfraElevage; tests recompute each user's expected
  /// password hash from them.
  /// </summary>
  public static readonly Guid FirstUserGuid = new("0f8fad5b-d9cb-469f-a165-70867728950e");
  public static readonly Guid SecondUserGuid = new("7c9e6679-7425-40de-944b-e07fc1f90ae7");
  /// <summary>
  /// Id returned for the 'system' login; tests expect it as UserCreation on the inserted rows.
  /// </summary>
  public const int SystemUserId = 3;

  public static void Fill(StandInServer server)
  {
    var applications = Table(["Id", "Nom", "Code"],
      [1, "GestIPG v5", "GESTIPG_V5"],
      [2, "Infocentre", "INFOCENTRE"]);
    server.Seed(LordarenDatabases.EdeOld, "SELECT IdApplication AS Id, Nom, CodeApplication AS Code FROM progs.AUTH_APPLICATION;", applications);
    // The count comes from applications.Rows.Count, so it always matches the rows seeded above,
    // here 2.
    server.Seed(LordarenDatabases.EdeOld, "SELECT COUNT(*) FROM progs.AUTH_APPLICATION;", Table(["Count"], [applications.Rows.Count]));
    var users = Table(["Id", "UserGuid", "IsAdministrator", "AccountType", "Active", "Login", "HashedPassword", "Domaine", "NomCourt", "Nom",
                       "Prenom", "CdOrganisme", "AllowedOrganismes", "Courriel", "IdentifiantOctagri", "LastAuthRequest"],
      [1, Guid.NewGuid(), 0, "AD", true, "jdupont", DBNull.Value, "LORDAREN", "JDU", "Dupont", "Jean", "CAIAE", "CAIAE",
       "jean.dupont@example.test", DBNull.Value, DBNull.Value],
      [19, Guid.NewGuid(), 0, "AD", true, "mmartin", DBNull.Value, "LORDAREN", "MMA", "Martin", "Marie", "CAIAE", "CAIAE",
       "marie.martin@example.test", DBNull.Value, DBNull.Value]);
    server.Seed(LordarenDatabases.EdeOld, "SELECT IdUser AS Id,", users);
    server.Seed(LordarenDatabases.EdeOld, "SELECT COUNT(*) FROM progs.AUTH_USERS;", Table(["Count"], [users.Rows.Count]));
    // These fixed GUIDs, not the random ones in the EdeOld user rows above, are what the
    // InfraElevage read returns for ids 1 and 19.
    server.Seed(LordarenDatabases.InfraElevage, "SELECT Id, UserGuid FROM auth.USERS WHERE AccountType='AD';",
      Table(["Id", "UserGuid"], [1, FirstUserGuid], [19, SecondUserGuid]));
    server.Seed(LordarenDatabases.InfraElevage, "SELECT Id FROM auth.USERS WHERE Login='system';",
      Table(["Id"], [SystemUserId]));
    server.Seed(LordarenDatabases.InfraElevage, "SELECT IdTable, SqlEffacement FROM majic.TABLES",
      Table(["IdTable", "SqlEffacement"],
        [12, "DELETE FROM dbo.T_ANIMAUX WHERE Departement=68;"],
        [34, "DELETE FROM dbo.T_PESEES WHERE Statut='V' AND Annee=2024;"]));
  }

  /// <summary>A table whose columns take the types of the first row's values (text where it is NULL).</summary>
  public static DataTable Table(string[] columns, params object[][] rows)
  {
    // Each column takes the runtime type of the first row's value: [1, FirstUserGuid] gives an int
    // and a Guid column, while a DBNull there, or no rows at all, gives string.
    var table = new DataTable();
    for (int i = 0; i < columns.Length; i++)
      table.Columns.Add(columns[i], rows.Length == 0 || rows[0][i] is DBNull ? typeof(string) : rows[0][i].GetType());
    foreach (var row in rows)
      table.Rows.Add(row);
    return table;
  }
}
