/*
 * Rebuilds the maj.APPVERSIONS and maj.APPFILES tables as a schema step on the InfraElevage
 * database. FillSqlCommandsAsync only fills a queue through base-class helpers and executes
 * nothing itself. It queues the two drops first, then each table's creation, descriptions,
 * tracking and row-version columns and foreign key. The queue order is therefore the order the
 * statements are meant to run. APPFILES rows point at APPVERSIONS rows, which in turn point at
 * auth.APPLICATIONS.
 */
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using Lordaren.Core.Data;

namespace Lordaren.InfraElevage.Data.Migrations;

internal sealed class Migrate0013To0014 : BaseSqlServerDapperUpdater
{
    /// <summary>
    /// Passes the InfraElevage database identifier to the base class, so every queued statement
    /// targets that database.
    /// </summary>
    public Migrate0013To0014(IServiceProvider serviceProvider) : base(LordarenDatabases.InfraElevage, serviceProvider) { }

    protected override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
    {
        // APPFILES is dropped before APPVERSIONS because its foreign key references APPVERSIONS,
        // and SQL Server refuses to drop a table that a foreign key still references. The
        // existence check lets the step run when either table is missing. Any rows already in
        // these tables are lost.
        this.EnqueueDropTable("maj", "APPFILES", checkIfExists: true);
        this.EnqueueDropTable("maj", "APPVERSIONS", checkIfExists: true);
        // Creation runs in the opposite order because APPVERSIONS must exist before APPFILES can
        // declare a foreign key to it.
        Create_APPVERSIONS();
        Create_APPFILES();
        // Enqueuing is synchronous, so a completed task is returned and the cancellation token is
        // never read.
        return Task.CompletedTask;
    }

    private void Create_APPVERSIONS()
    {
        // The unique pair (ApplicationId, Version) rejects a second row with version "2.1" for
        // application 5. Under the case-insensitive French_CI_AS collation, "2.1-RC" and "2.1-rc"
        // also collide. datetimeoffset(0) keeps the offset but drops fractional seconds.
        this.EnqueueWithInfo("CREATE TABLE maj.APPVERSIONS (" + Environment.NewLine +
            "	Id int IDENTITY(1,1) NOT NULL," + Environment.NewLine +
            "	ApplicationId int NOT NULL," + Environment.NewLine +
            "	Version varchar(100) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
            "	IsRelease bit NOT NULL," + Environment.NewLine +
            "	PublicationDate datetimeoffset(0) NOT NULL," + Environment.NewLine +
            "	IsAvailable bit NOT NULL," + Environment.NewLine +
            "	EntryPoint varchar(100) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
            "	CONSTRAINT APPVERSIONS_pk PRIMARY KEY (Id)," + Environment.NewLine +
            "	CONSTRAINT APPVERSIONS_uq UNIQUE (ApplicationId,Version)" + Environment.NewLine +
        ")" + Environment.NewLine + "ON [PRIMARY]");
        this.EnqueueAddTableDescription("maj", "APPVERSIONS", "Table regroupant les versions publiées des programmes.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "Id", "Identifiant unique de la version d'application.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "ApplicationId", "Identifiant de l'application à laquelle correspond cette version.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "Version", "Numéro de version de cette publication d'application.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "IsRelease", "Indique si cette version d'application est une version Release ou non.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "PublicationDate", "Date de la publication de cette version d'application.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "IsAvailable", "Indique si cette version d'application est disponible à la mise à jour ou non.");
        this.EnqueueAddColumnDescription("maj", "APPVERSIONS", "EntryPoint", "Fichier (ex: app.exe) représentant le point d'entrée de l'application. Ce fichier doit se trouver dans le répertoire racine de l'application.");
        this.EnqueueAddUserTrackingColumns("maj", "APPVERSIONS");
        this.EnqueueAddRowVersion("maj", "APPVERSIONS");

        // Both actions are NoAction, so an application that still has versions can be neither
        // deleted nor given a new Id.
        this.EnqueueCreateForeignKey("maj", "APPVERSIONS", "APPVERSIONS_fk", "ApplicationId", "auth", "APPLICATIONS", "Id", ForeignKeyAction.NoAction, ForeignKeyAction.NoAction);
    }

    private void Create_APPFILES()
    {
        // There is no unique constraint here, so one version can hold the same relative path
        // twice. Hash is fixed at 64 characters, the length of a hexadecimal SHA-256 digest.
        // DateModif uses datetime, which stores no offset.
        this.EnqueueWithInfo("CREATE TABLE maj.APPFILES (" + Environment.NewLine +
            "	Id int IDENTITY(1,1) NOT NULL," + Environment.NewLine +
            "	AppVersionId int NOT NULL," + Environment.NewLine +
            "	CheminRelatif varchar(255) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
            "	NomFichier varchar(255) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
            "	Extension varchar(20) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
            "	DateModif datetime NOT NULL," + Environment.NewLine +
            "	Taille bigint NOT NULL," + Environment.NewLine +
            "	Hash char(64) COLLATE French_CI_AS NOT NULL," + Environment.NewLine +
            "	CONSTRAINT APPFILES_pk PRIMARY KEY (Id)" + Environment.NewLine +
        ")" + Environment.NewLine + "ON [PRIMARY]");
        this.EnqueueAddTableDescription("maj", "APPFILES", "Table regroupant les fichiers d'une version d'application.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "Id", "Identifiant unique du fichier.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "AppVersionId", "Identifiant de la version d'application à laquelle ce fichier est associé.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "CheminRelatif", "Chemin relatif d'accès au fichier par rapport au chemin de base de la version d'application.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "NomFichier", "Nom du fichier sans l'extension.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "Extension", "Extension du fichier.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "DateModif", "Date de dernière modification du fichier.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "Taille", "Taille du fichier en octets.");
        this.EnqueueAddColumnDescription("maj", "APPFILES", "Hash", "Hash SHA256 du fichier.");
        this.EnqueueAddUserTrackingColumns("maj", "APPFILES");
        this.EnqueueAddRowVersion("maj", "APPFILES");

        // Cascade removes a version's file rows when that version is deleted. NoAction on the
        // other side blocks changing a version Id that files still reference.
        this.EnqueueCreateForeignKey("maj", "APPFILES", "APPFILES_fk", "AppVersionId", "maj", "APPVERSIONS", "Id", ForeignKeyAction.NoAction, ForeignKeyAction.Cascade);
    }

}
