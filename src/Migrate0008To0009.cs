/*
 * Creates a maj schema holding two tables: APPVERSIONS, one row per published version of an
 * application, and APPFILES, the files of each version. FillSqlCommands enqueues the schema first,
 * then APPVERSIONS, then APPFILES. Each foreign key needs its target table to exist, and
 * auth.APPLICATIONS must already be present for APPVERSIONS_fk. Each table builder enqueues its
 * CREATE TABLE, then its table and column descriptions, then the user tracking and row version
 * columns, and last its foreign key.
 */
using Lordaren.Core.Data;
using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data.Migrations;

class Migrate0008To0009(IServiceProvider serviceProvider) :
	BaseSqlServerDapperUpdater(LordarenDatabases.InfraElevage, serviceProvider) {

	/// <summary>
	/// The order of these three calls matters. Both tables are created in schema maj, and
	/// APPFILES_fk points at APPVERSIONS, so swapping the two Create calls would declare that key
	/// against a table that does not exist yet.
	/// </summary>
	protected override void FillSqlCommands() {
		//
		// Création du schéma "maj"
		//
		EnqueueCreateSchema("maj", "dbo");
		
		//
		// Création de la table "APPVERSIONS"
		//
		Create_APPVERSIONS();
		
		//
		// Création de la table "APPFILES"
		//
		Create_APPFILES();
	}

	/// <summary>
	/// APPVERSIONS_uq accepts each Version only once per ApplicationId. The French_CI_AS collation
	/// is case-insensitive, so '1.0-Beta' and '1.0-beta' for the same application collide, while
	/// the same Version under another application is accepted.
	/// </summary>
	private void Create_APPVERSIONS() {
		// Création de la table (APPVERSIONS)
		EnqueueWithInfo("CREATE TABLE maj.APPVERSIONS (" + Environment.NewLine +
		                "	Id int IDENTITY(1,1) NOT NULL," + Environment.NewLine +
		                "	ApplicationId int NOT NULL," + Environment.NewLine +
		                "	Version varchar(100) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
		                "	IsRelease bit NOT NULL," + Environment.NewLine +
		                "	PublicationDate datetimeoffset(0) NOT NULL," + Environment.NewLine +
		                "	IsAvailable bit NOT NULL," + Environment.NewLine +
		                "	StoreBasePath varchar(100) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
		                "	CONSTRAINT APPVERSIONS_pk PRIMARY KEY (Id)," + Environment.NewLine +
		                "	CONSTRAINT APPVERSIONS_uq UNIQUE (ApplicationId,Version)" + Environment.NewLine +
		                ")" + Environment.NewLine +
		                "ON [PRIMARY]");
		EnqueueAddTableDescription("maj", "APPVERSIONS", "Table regroupant les versions publiées des programmes.");
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "Id",
			"Identifiant unique de la version d'application.");
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "ApplicationId",
			"Identifiant de l'application à laquelle correspond cette version.");
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "Version", "Numéro de version de cette publication d'application.");
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "IsRelease",
			"Indique si cette version d'application est une version Release ou non.");
		// datetimeoffset(0) keeps the UTC offset and whole seconds only, whereas
		// APPFILES.DateModif is a plain datetime with no offset.
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "PublicationDate",
			"Date de la publication de cette version d'application.");
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "IsAvailable",
			"Indique si cette version d'application est disponible à la mise à jour ou non.");
		EnqueueAddColumnDescription("maj", "APPVERSIONS", "StoreBasePath",
			"Chemin de base dans le stockage pour l'accès au dossier de cette version d'application.");
		// Ajouter les colonnes de suivi utilisateur
		EnqueueAddUserTrackingColumns("maj", "APPVERSIONS");
		// Ajouter la colonne de version de ligne
		EnqueueAddRowVersion("maj", "APPVERSIONS");
		// Création de la clé étrangère (APPVERSIONS_fk)
		EnqueueCreateForeignKey("maj", "APPVERSIONS", "APPVERSIONS_fk", "ApplicationId", 
			"auth", "APPLICATIONS", "Id", ForeignKeyAction.NoAction, ForeignKeyAction.NoAction);
	}

	/// <summary>
	/// Apart from the primary key on Id, no unique constraint is declared, so one AppVersionId may
	/// list the same CheminRelatif and NomFichier twice. Hash is char(64), which fits the 64
	/// hexadecimal characters of a SHA-256 digest.
	/// </summary>
	private void Create_APPFILES() {
		// Création de la table (APPFILES)
		EnqueueWithInfo("CREATE TABLE maj.APPFILES (" + Environment.NewLine +
		                "	Id int IDENTITY(1,1) NOT NULL," + Environment.NewLine +
		                "	AppVersionId int NOT NULL," + Environment.NewLine +
		                "	CheminRelatif varchar(255) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
		                "	NomFichier varchar(255) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
		                "	Extension varchar(20) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
		                "	DateModif datetime NOT NULL," + Environment.NewLine +
		                "	Taille bigint NOT NULL," + Environment.NewLine +
		                "	Hash char(64) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
		                "	CONSTRAINT APPFILES_pk PRIMARY KEY (Id)" + Environment.NewLine +
		                ")" + Environment.NewLine +
		                "ON [PRIMARY]");
		// Descriptions are enqueued after the CREATE TABLE because they attach to a table and
		// columns that must already exist.
		EnqueueAddTableDescription("maj", "APPFILES", "Table regroupant les fichiers d'une version d'application.");
		EnqueueAddColumnDescription("maj", "APPFILES", "Id",
			"Identifiant unique du fichier.");
		EnqueueAddColumnDescription("maj", "APPFILES", "AppVersionId",
			"Identifiant de la version d'application à laquelle ce fichier est associé.");
		EnqueueAddColumnDescription("maj", "APPFILES", "CheminRelatif",
			"Chemin relatif d'accès au fichier par rapport au chemin de base de la version d'application.");
		// A file's full name is split across NomFichier and Extension. Its place under the
		// version's folder is held in CheminRelatif.
		EnqueueAddColumnDescription("maj", "APPFILES", "NomFichier",
			"Nom du fichier sans l'extension.");
		EnqueueAddColumnDescription("maj", "APPFILES", "Extension",
			"Extension du fichier.");
		EnqueueAddColumnDescription("maj", "APPFILES", "DateModif",
			"Date de dernière modification du fichier.");
		// Taille is bigint, so sizes above 2,147,483,647 bytes, the int maximum, still fit.
		EnqueueAddColumnDescription("maj", "APPFILES", "Taille",
			"Taille du fichier en octets.");
		EnqueueAddColumnDescription("maj", "APPFILES", "Hash",
			"Hash SHA256 du fichier.");
		// Ajouter les colonnes de suivi utilisateur
		EnqueueAddUserTrackingColumns("maj", "APPFILES");
		// Ajouter la colonne de version de ligne
		EnqueueAddRowVersion("maj", "APPFILES");
		// Création de la clé étrangère (APPFILES_fk)
		EnqueueCreateForeignKey("maj", "APPFILES", "APPFILES_fk", "AppVersionId", 
			"maj", "APPVERSIONS", "Id", ForeignKeyAction.NoAction, ForeignKeyAction.Cascade);
	}
}
