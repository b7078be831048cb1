/*
 * Registers the AZ_DEVOPS application and inserts an update user account whose login, password and
 * mail come from SystemSettings. The password is hashed with a fresh GUID that is also stored as
 * UserGuid.
 */
using Lordaren.Core.Data;
using Lordaren.Core.Security;
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Lordaren.InfraElevage.Data.Migrations;

class Migrate0009To0010(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {
	private readonly IServiceProvider _serviceProvider = serviceProvider;

	protected override void FillSqlCommands() {
		var settings = _serviceProvider.GetRequiredService<IOptions<SystemSettings>>().Value;

		/*
		 * Obtention des paramètres utilisateur de mise à jour
		 */

		// Ajout de la nouvelle application
		Enqueue("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES ('Pipeline AzureDevOps', 'AZ_DEVOPS');");
		
		// Recalcul du mot de passe du user de mise à jour
		var helper = new LordarenPasswordHelper();
		var guid   = Guid.NewGuid();
		// The hash depends on this GUID, so a user row whose hash is rebuilt must get the matching
		// UserGuid along with it.
		var pwd    = helper.HashPassword(settings.UpdateUserPassword, guid);
		var login  = EscapeSql(settings.UpdateUserLogin);
		Enqueue($"INSERT INTO auth.USERS (UserGuid, IsAdministrator, AccountType, HashedPassword, Active, Login, NomCourt, Nom, CdOrganisme, AllowedOrganismes, Courriel)\n" +
		        $"                          VALUES ('{guid}', 0, 'LP', '{EscapeSql(pwd)}', 1, '{login}', '{login}', '{login}', 'CAIAE', 'CAIAE', '{EscapeSql(settings.SysUserCourriel)}');");
	}

	/// <summary>
	/// Doubles each single quote, so l'app becomes l''app inside the literal. A null value stays
	/// null, and the interpolation then writes an empty string.
	/// </summary>
	private static string EscapeSql(string value) => value?.Replace("'", "''");
}
