using Lordaren.Core.Data;
using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data.Migrations;

/// <summary>
/// Upgrades schema 5 to 6: access roles per schema and database users mapped to existing server
/// logins.
/// </summary>
class Migrate0005To0006(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {

	protected override void FillSqlCommands() {
		/*
		 * Création des rôles d'accès
		 */
		
		// Lecture uniquement
		Enqueue("CREATE ROLE r_ReadData");
		
		// Ecriture également
		Enqueue("CREATE ROLE r_ManageData");

		// Droits associés au rôle "r_ReadData" (en lecture seule)
		Enqueue("GRANT SELECT ON SCHEMA::[auth] TO r_ReadData");
		// Schema-level grants also cover tables and views created later in these schemas.
		Enqueue("GRANT SELECT ON SCHEMA::[dbo] TO r_ReadData");
		Enqueue("GRANT SELECT ON SCHEMA::[majic] TO r_ReadData");
		Enqueue("GRANT SELECT ON SCHEMA::[process] TO r_ReadData");
		Enqueue("GRANT SELECT ON SCHEMA::[remote] TO r_ReadData");
		
		// Droits associés au rôle "r_ManageData" (en lecture / écriture)
		Enqueue("GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE ON SCHEMA::[auth] TO r_ManageData");
		// EXECUTE lets the manage role run stored procedures in the schema as well.
		Enqueue("GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE ON SCHEMA::[dbo] TO r_ManageData");
		Enqueue("GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE ON SCHEMA::[majic] TO r_ManageData");
		Enqueue("GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE ON SCHEMA::[process] TO r_ManageData");
		Enqueue("GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE ON SCHEMA::[remote] TO r_ManageData");

		/*
		 * Création des utilisateurs
		 */
		
		// User pour le FTP des fichiers de ZZTER240 en 'r_ManageData'
		Enqueue("CREATE USER gestipg_v5 FOR LOGIN [gestipg_v5] WITH DEFAULT_SCHEMA = dbo;");
		// Role membership must follow CREATE USER; the logins have to exist on the server or
		// CREATE USER fails.
		Enqueue("ALTER ROLE r_ManageData ADD MEMBER gestipg_v5;");
		
		// User pour l'application en 'r_ReadData'
		Enqueue("CREATE USER elevageAlsace FOR LOGIN [elevageAlsace] WITH DEFAULT_SCHEMA = dbo;");
		// Read-only application account.
		Enqueue("ALTER ROLE r_ReadData ADD MEMBER elevageAlsace;");
		
		// User pour l'application 'GDS' en 'r_ReadData'
		Enqueue("CREATE USER gdsAlsace FOR LOGIN [gdsAlsace] WITH DEFAULT_SCHEMA = dbo;");
		// Read-only account for the GDS application.
		Enqueue("ALTER ROLE r_ReadData ADD MEMBER gdsAlsace;");
	}
}
