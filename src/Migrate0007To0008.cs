/*
 * Adds one auth.APPLICATIONS row with code APP_TESTER through an enqueued INSERT. The statement
 * has no existence check, so a rerun attempts the insert again.
 */
using Lordaren.Core.Data;
using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data.Migrations;

class Migrate0007To0008(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {

	protected override void FillSqlCommands() {
		// Ajout de la nouvelle application
		Enqueue("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES ('Testeur app.', 'APP_TESTER');");
	}
}
