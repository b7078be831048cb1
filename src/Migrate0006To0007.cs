/*
 * Sets ProcFin to 'remote.arsoe_sp_SPTBAF_BOV_ANRG' on the single majic.TABLES row whose Id is 34,
 * through one enqueued UPDATE.
 */
using Lordaren.Core.Data;
using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data.Migrations;

class Migrate0006To0007(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {

	protected override void FillSqlCommands() {
		Enqueue("UPDATE majic.TABLES SET ProcFin='remote.arsoe_sp_SPTBAF_BOV_ANRG' WHERE Id=34;");
	}
}
