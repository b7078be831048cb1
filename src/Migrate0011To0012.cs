using Lordaren.Core.Data;
using Lordaren.Core.Security;
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Lordaren.InfraElevage.Data.Migrations;

/// <summary>
/// Upgrades schema 11 to 12: resets the update account password and drops StoreBasePath.
/// </summary>
class Migrate0011To0012(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {
	private readonly IServiceProvider _serviceProvider = serviceProvider;

	protected override void FillSqlCommands() {
		// Changement du mot de passe du compte utilisateur pour les mises à jour
		ChangeUpdateUserPassword();
		
		// Gestion de la table APPVERSIONS
		Update_APPVERSIONS();
	}

	/// <summary>
	/// Hash and GUID are replaced together, since the hash is computed with the new GUID.
	/// </summary>
	private void ChangeUpdateUserPassword() {
		var settings = _serviceProvider.GetRequiredService<IOptions<SystemSettings>>().Value;
		// Recalcul du mot de passe du user de mise à jour
		var helper = new LordarenPasswordHelper();
		var guid   = Guid.NewGuid();
		var pwd    = helper.HashPassword(settings.UpdateUserPassword, guid);
		Enqueue($"UPDATE auth.USERS SET HashedPassword='{EscapeSql(pwd)}', UserGuid='{guid}' WHERE Login='{EscapeSql(settings.UpdateUserLogin)}';");
	}

	/// <summary>
	/// Dropping the column loses its stored values.
	/// </summary>
	private void Update_APPVERSIONS() {
		// Suppression de la colonne 'StoreBasePath' et reconstruction de la table
		EnqueueDropColumnAndRebuild("maj", "APPVERSIONS", "StoreBasePath", true);
	}

	private static string EscapeSql(string value) => value?.Replace("'", "''");
}
