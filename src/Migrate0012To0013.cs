/*
 * Sets ProcFin to NULL on every majic.TABLES row whose ProcFin equals 'arsoe.sp_SPTBAF_VS_MVT',
 * and leaves other rows untouched.
 */
using Lordaren.Core.Data;
using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data.Migrations;

class Migrate0012To0013(IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {
	protected override void FillSqlCommands() {
		Enqueue("UPDATE majic.TABLES SET ProcFin=NULL WHERE ProcFin='arsoe.sp_SPTBAF_VS_MVT';");
	}
}
