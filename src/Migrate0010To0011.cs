using Lordaren.Core.Data;
using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data.Migrations;

/// <summary>
/// Upgrades schema 10 to 11.
/// </summary>
class Migrate0010To0011(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {

	/// <summary>
	/// Same procedure as in the 6-to-7 step, here for catalogue entry 140.
	/// </summary>
	protected override void FillSqlCommands() {
		// Correction de la procédure stockée associée à la table 'TBAF_BOV_ANRG'
		Enqueue("UPDATE majic.TABLES SET ProcFin='remote.arsoe_sp_SPTBAF_BOV_ANRG' WHERE Id=140");
	}
}
