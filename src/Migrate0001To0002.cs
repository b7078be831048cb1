/*
 * Builds the queued SQL steps for the InfraElevage database. First comes one UPDATE per AD user
 * that sets HashedPassword from the configured generic password. Then comes a majic schema with
 * five tables, each filled by a bulk copy from a progs table of the EdeOld database. Most steps
 * are only enqueued, but the AD user query runs against DB at once, while the queue is being
 * filled. Tables are created and copied parents first, because each foreign key and the
 * CheckConstraints copy option need the referenced table and its rows to exist already.
 */
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using GallaTor.Security;
using Lordaren.Core.Data;
using Lordaren.Core.Security;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System;

namespace Lordaren.InfraElevage.Data.Migrations
{
    /// <summary>
    /// Migrates the database schema from version 0001 to version 0002.
    /// </summary>
    internal class Migrate0001To0002 : BaseSqlServerDapperUpdater
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Migrate0001To0002"/> class.
        /// </summary>
        /// <param name="serviceProvider">Service provider.</param>
        public Migrate0001To0002(IServiceProvider serviceProvider) : base(LordarenDatabases.InfraElevage, serviceProvider)
        {
        }

        /// <summary>
        /// Fill the sql commands to be executed by this migration.
        /// </summary>
        protected override void FillSqlCommands()
        {
            // Runs before any schema or table step. The hashes are written in the same transaction
            // as the copies below, so a failed copy rolls them back too.
            HashPassword_AD_USERS();

            // Every CREATE TABLE and description below names the majic schema, so the schema step
            // must be queued ahead of them.
            EnqueueCreateSchema("majic", "dbo");

            // PROGRAMMES and ELEMENTS go first because TABLES references ELEMENTS, INSTRUCTIONS
            // references TABLES, and PROG_ELEMENTS references both ELEMENTS and PROGRAMMES. Moving
            // a child call above its parent makes its foreign key point at a table that does not
            // exist yet.
            Create_PROGRAMMES();
            Create_ELEMENTS();
            Create_TABLES();
            Create_INSTRUCTIONS();
            Create_PROG_ELEMENTS();
        }

        /// <summary>
        /// Queues one UPDATE for each user whose AccountType is 'AD', giving every such account a
        /// hash of the same generic password computed with that user's own UserGuid.
        /// </summary>
        private void HashPassword_AD_USERS()
        {
            // GetRequiredService throws if no IOptions<SystemSettings> is registered, so a missing
            // configuration stops the migration before anything is queued.
            var settings = ServiceProvider.GetRequiredService<IOptions<SystemSettings>>();

            string genericPassword = settings.Value.AdGenericPassword;

            var helper = new LordarenPasswordHelper();
            // This query runs now, while commands are being filled, so the set of users is fixed
            // at that moment. If there are no AD users, no UPDATE is queued.
            var users = DB.Query<UserData>("SELECT Id, UserGuid FROM auth.USERS WHERE AccountType='AD';");
            foreach (var user in users)
            {
                // UserGuid is passed with the shared password, so the hash is tied to the
                // individual account.
                string hashedPassword = helper.HashPassword(genericPassword, user.UserGuid);
                // Rows are targeted by Id, and the Dapper mapping into UserData supplies it.
                Enqueue($"UPDATE auth.USERS SET HashedPassword='{hashedPassword}' WHERE Id={user.Id};");
            }
        }

        private void Create_PROGRAMMES()
        {
            // IdProg is char(2) with French_CI_AS collation, and PROG_ELEMENTS.CdProg repeats that
            // type and collation so the foreign key between them can be declared.
            EnqueueWithInfo(
                @"CREATE TABLE majic.PROGRAMMES (
  IdProg char(2) COLLATE French_CI_AS NOT NULL,
  Description varchar(100) COLLATE French_CI_AS NULL,
  CONSTRAINT PROGRAMMES_pk PRIMARY KEY CLUSTERED (IdProg)
    WITH (
      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF,
      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)
)
ON [PRIMARY]");

            EnqueueAddTableDescription("majic", "PROGRAMMES", "Table de référence des programmes de mise à jour de l'Infocentre BELTEREX.");
            EnqueueAddColumnDescription("majic", "PROGRAMMES", "IdProg", "Identifiant unique du programme.");
            EnqueueAddColumnDescription("majic", "PROGRAMMES", "Description", "Description du programme");

            // PROGRAMMES has no identity column, so KeepIdentity is not needed. A duplicate IdProg
            // in the source makes the copy fail on PROGRAMMES_pk.
            var bcp = new SqlServerQueryBulkCopyParams
            {
                SourceDBId = LordarenDatabases.EdeOld,
                SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.MAJIC_PROG_REF;",
                SourceSqlReaderCommand = "SELECT * FROM progs.MAJIC_PROG_REF;",
                DestinationTableName = "majic.PROGRAMMES",
                BatchSize = 5,
                NotifyAfter = 5,
                TimeOut = 0,
                Options = SqlBulkCopyOptions.CheckConstraints,
            };
            EnqueueBulkCopy(bcp);
        }

        private void Create_ELEMENTS()
        {
            EnqueueWithInfo(
                @"CREATE TABLE majic.ELEMENTS (
  IdElement int IDENTITY(1, 1) NOT NULL,
  TypePanel int NOT NULL,
  TitreLabel varchar(15) COLLATE French_CI_AS NULL,
  TitreElement varchar(7) COLLATE French_CI_AS NULL,
  NumColonne tinyint NOT NULL,
  NumLigne tinyint NOT NULL,
  Description varchar(50) COLLATE French_CI_AS NULL,
  BDLocale varchar(30) COLLATE French_CI_AS NOT NULL,
  ProcDebut varchar(100) COLLATE French_CI_AS NULL,
  DtMaj datetime NULL,
  NbEnr int NULL,
  TpsExec bigint NULL,
  ProcFin varchar(100) COLLATE French_CI_AS NULL,
  ModeRechargement tinyint NOT NULL,
  CONSTRAINT ELEMENTS_pk PRIMARY KEY CLUSTERED (IdElement)
    WITH (
      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF,
      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON),
  CONSTRAINT ELEMENTS_uq UNIQUE (NumColonne, NumLigne)
    WITH (
      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF,
      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)
    ON [PRIMARY]
)
ON [PRIMARY]");

            EnqueueAddTableDescription("majic", "ELEMENTS", "Table référençant les éléments de mise à jour de l'Infocentre BELTEREX.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "IdElement", "Identifiant unique de l'élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "TypePanel", "Type de panel pour cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "TitreLabel", "Titre de l'étiquette (si le panel est un titre).");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "TitreElement", "Titre de l'élément (si le panel est un élément).");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "NumColonne", "Numéro de colonne où se place cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "NumLigne", "Numéro de ligne où se place cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "Description", "Description de l'élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "BDLocale", "Nom de la base de donnée locale de destination.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "ProcDebut", "Procédure stockée à utiliser au début du traitement de cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "DtMaj", "Date de dernière mise à jour de cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "NbEnr", "Nombre d'enregistrements récupérés lors du dernier traitement de cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "TpsExec", "Temps d'exécution du dernier traitement de cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "ProcFin", "Procédure stockée à utiliser en fin de traitement de cet élément.");
            EnqueueAddColumnDescription("majic", "ELEMENTS", "ModeRechargement", "Mode de rechargement à utiliser pour cet élément.");

            // The select list follows the column order of the CREATE TABLE above, with the
            // constant 'BELTEREX' in the BDLocale position. As a result, every copied row gets
            // that value in the NOT NULL column. KeepIdentity preserves the source IdElement
            // values: an element numbered 7 in the source stays 7, so the CdElement values copied
            // later into TABLES and PROG_ELEMENTS still match it. Without KeepIdentity, the
            // identity column would assign new numbers.
            var bcp = new SqlServerQueryBulkCopyParams
            {
                SourceDBId = LordarenDatabases.EdeOld,
                SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.MAJIC_ELEMENTS;",
                SourceSqlReaderCommand = @"SELECT IdElement, TypePanel, TitreLabel, TitreElement, NumColonne, NumLigne,
                                           Description, 'BELTEREX', ProcDebut, DtMaj, NbEnr, TpsExec, ProcFin, ModeRechargement
                                           FROM progs.MAJIC_ELEMENTS;",
                DestinationTableName = "majic.ELEMENTS",
                BatchSize = 10,
                NotifyAfter = 10,
                TimeOut = 0,
                Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints,
            };
            EnqueueBulkCopy(bcp);
        }

        private void Create_TABLES()
        {
            // CdElement must name an existing ELEMENTS row. With ON DELETE NO ACTION, deleting an
            // element that still has tables fails instead of cascading.
            EnqueueWithInfo(
                @"CREATE TABLE majic.TABLES (
  IdTable int IDENTITY(1, 1) NOT NULL,
  CdElement int NOT NULL,
  TitreTable varchar(30) COLLATE French_CI_AS NOT NULL,
  ProcDebut varchar(100) COLLATE French_CI_AS NULL,
  ProcChargement varchar(100) COLLATE French_CI_AS NOT NULL,
  SqlEffacement varchar(1000) COLLATE French_CI_AS NULL,
  NomTableLocale varchar(30) COLLATE French_CI_AS NOT NULL,
  ProcFin varchar(100) COLLATE French_CI_AS NULL,
  DtMaj datetime NULL,
  NbEnr int NULL,
  TpsExec bigint NULL,
  ModeEffacement tinyint NOT NULL,
  CONSTRAINT TABLES_pk PRIMARY KEY CLUSTERED (IdTable)
    WITH (
      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF,
      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON),
  CONSTRAINT TABLES_fk FOREIGN KEY (CdElement)
  REFERENCES majic.ELEMENTS (IdElement)
  ON UPDATE NO ACTION
  ON DELETE NO ACTION
)
ON [PRIMARY]");

            EnqueueAddTableDescription("majic", "TABLES", "Table référençant les tables à charger lors de la mise à jour de l'Infocentre BELTEREX.");
            EnqueueAddColumnDescription("majic", "TABLES", "IdTable", "Identifiant unique de la table.");
            EnqueueAddColumnDescription("majic", "TABLES", "CdElement", "Code de l'élément parent de cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "TitreTable", "Titre de la table.");
            EnqueueAddColumnDescription("majic", "TABLES", "ProcDebut", "Procédure stockée à utiliser au début du traitement de cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "ProcChargement", "Procédure stockée à utiliser au chargement de cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "SqlEffacement", "Commande SQL d'effacement.");
            EnqueueAddColumnDescription("majic", "TABLES", "NomTableLocale", "Nom de la table locale de destination.");
            EnqueueAddColumnDescription("majic", "TABLES", "ProcFin", "Procédure stockée à utiliser en fin de traitement de cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "DtMaj", "Date de dernier traitement pour cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "NbEnr", "Nombre d'enregistrement récupérés lor du dernier traitement de cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "TpsExec", "Temps d'exécution du dernier traitement de cette table.");
            EnqueueAddColumnDescription("majic", "TABLES", "ModeEffacement", "Mode d'effactement de cette table.");

            // SQL Server does not index foreign key columns by itself. This index covers lookups
            // of a given element's tables by CdElement.
            EnqueueWithInfo(
                @"CREATE NONCLUSTERED INDEX TABLES_idx ON majic.TABLES
  (CdElement)
WITH (
  PAD_INDEX = OFF,
  DROP_EXISTING = OFF,
  STATISTICS_NORECOMPUTE = OFF,
  SORT_IN_TEMPDB = OFF,
  ONLINE = OFF,
  ALLOW_ROW_LOCKS = ON,
  ALLOW_PAGE_LOCKS = ON)
ON [PRIMARY]");

            // KeepIdentity keeps the source IdTable values that INSTRUCTIONS.CdTable refers to.
            // CheckConstraints makes every CdElement be checked against the ELEMENTS rows copied
            // earlier, so an orphan row fails the copy.
            var bcp = new SqlServerQueryBulkCopyParams
            {
                SourceDBId = LordarenDatabases.EdeOld,
                SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.MAJIC_TABLES;",
                SourceSqlReaderCommand = "SELECT * FROM progs.MAJIC_TABLES;",
                DestinationTableName = "majic.TABLES",
                BatchSize = 10,
                NotifyAfter = 10,
                TimeOut = 0,
                Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints,
            };
            EnqueueBulkCopy(bcp);
        }

        private void Create_INSTRUCTIONS()
        {
            // Each instruction belongs to one TABLES row through CdTable. Deleting a table that
            // still has instructions fails because of NO ACTION.
            EnqueueWithInfo(
                @"CREATE TABLE majic.INSTRUCTIONS (
  IdInstructionSql int IDENTITY(1, 1) NOT NULL,
  CdTable int NOT NULL,
  CdConnexion int NOT NULL,
  SqlText varchar(1000) COLLATE French_CI_AS NOT NULL,
  Ordre int NOT NULL,
  AvecDepartement bit NOT NULL,
  Departement varchar(2) COLLATE French_CI_AS NULL,
  DtMaj datetime NULL,
  NbEnr int NULL,
  TpsExec bigint NULL,
  TimeOut tinyint NOT NULL,
  CONSTRAINT INSTRUCTIONS_pk PRIMARY KEY CLUSTERED (IdInstructionSql)
    WITH (
      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF,
      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON),
  CONSTRAINT INSTRUCTIONS_fk FOREIGN KEY (CdTable)
  REFERENCES majic.TABLES (IdTable)
  ON UPDATE NO ACTION
  ON DELETE NO ACTION
)
ON [PRIMARY]");

            EnqueueAddTableDescription("majic", "INSTRUCTIONS", "Table représentant les instructions SQL à exécuter pour charger les données lors de la mise à jour de l'Infocentre BELTEREX.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "IdInstructionSql", "Identifiant unique de l'instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "CdTable", "Code de la table parente de cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "CdConnexion", "Code de la connexion à utiliser pour cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "SqlText", "Commande SQL de cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "Ordre", "Ordre de cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "AvecDepartement", "Indique si un champ département doit être ajouté.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "Departement", "Numéro de département à ajouter.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "DtMaj", "Date de dernière exécution de cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "NbEnr", "Nombre d'enregristrement récupérés lors de la dernière exécution de cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "TpsExec", "Durée de la dernière exécution de cette instruction.");
            EnqueueAddColumnDescription("majic", "INSTRUCTIONS", "TimeOut", "Time out maximum en heures pour l'exécution de cette instruction.");

            EnqueueWithInfo(
                @"CREATE NONCLUSTERED INDEX INSTRUCTIONS_idx ON majic.INSTRUCTIONS
  (CdTable)
WITH (
  PAD_INDEX = OFF,
  DROP_EXISTING = OFF,
  STATISTICS_NORECOMPUTE = OFF,
  SORT_IN_TEMPDB = OFF,
  ONLINE = OFF,
  ALLOW_ROW_LOCKS = ON,
  ALLOW_PAGE_LOCKS = ON)
ON [PRIMARY]");

            // Within one table, each Ordre value may appear once. For example, two instructions
            // with Ordre 1 for CdTable 4 are rejected. The index exists before the bulk copy, so
            // such duplicates in the source make the copy fail.
            EnqueueWithInfo(
                @"CREATE UNIQUE NONCLUSTERED INDEX INSTRUCTIONS_uq ON majic.INSTRUCTIONS
  (CdTable, Ordre)
WITH (
  PAD_INDEX = OFF,
  IGNORE_DUP_KEY = OFF,
  DROP_EXISTING = OFF,
  STATISTICS_NORECOMPUTE = OFF,
  SORT_IN_TEMPDB = OFF,
  ONLINE = OFF,
  ALLOW_ROW_LOCKS = ON,
  ALLOW_PAGE_LOCKS = ON)
ON [PRIMARY]");

            // Identity values are kept as in the source. CheckConstraints checks each CdTable
            // against the TABLES rows copied just before.
            var bcp = new SqlServerQueryBulkCopyParams
            {
                SourceDBId = LordarenDatabases.EdeOld,
                SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.MAJIC_INSTRUCTIONSQL;",
                SourceSqlReaderCommand = "SELECT * FROM progs.MAJIC_INSTRUCTIONSQL;",
                DestinationTableName = "majic.INSTRUCTIONS",
                BatchSize = 10,
                NotifyAfter = 10,
                TimeOut = 0,
                Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints,
            };
            EnqueueBulkCopy(bcp);
        }

        private void Create_PROG_ELEMENTS()
        {
            // PROG_ELEMENTS has no primary key, so PROG_ELEMENTS_uq is its only key. Because SQL
            // Server unique constraints treat NULLs as equal, only one row per (CdProg, CdElement)
            // may have a NULL NomUtil.
            EnqueueWithInfo(
                @"CREATE TABLE majic.PROG_ELEMENTS (
  CdProg char(2) COLLATE French_CI_AS NOT NULL,
  CdElement int NOT NULL,
  NomUtil varchar(20) COLLATE French_CI_AS NULL,
  CONSTRAINT PROG_ELEMENTS_uq UNIQUE (CdProg, CdElement, NomUtil)
    WITH (
      PAD_INDEX = OFF, IGNORE_DUP_KEY = OFF, STATISTICS_NORECOMPUTE = OFF,
      ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)
    ON [PRIMARY],
  CONSTRAINT PROG_ELEMENTS_fk FOREIGN KEY (CdElement)
  REFERENCES majic.ELEMENTS (IdElement)
  ON UPDATE NO ACTION
  ON DELETE NO ACTION,
  CONSTRAINT PROG_ELEMENTS_fk2 FOREIGN KEY (CdProg)
  REFERENCES majic.PROGRAMMES (IdProg)
  ON UPDATE NO ACTION
  ON DELETE NO ACTION
)
ON [PRIMARY]");

            EnqueueAddTableDescription("majic", "PROG_ELEMENTS", "Table d'association entre un programme et des éléments de mise à jour de l'Infocentre BELTEREX.");
            EnqueueAddColumnDescription("majic", "PROG_ELEMENTS", "CdProg", "Code du programme.");
            EnqueueAddColumnDescription("majic", "PROG_ELEMENTS", "CdElement", "Code le l'élément.");
            EnqueueAddColumnDescription("majic", "PROG_ELEMENTS", "NomUtil", "Utilisateur");

            // No identity column exists here. CheckConstraints makes both foreign keys be checked,
            // so every CdProg and CdElement must already be among the copied PROGRAMMES and
            // ELEMENTS rows.
            var bcp = new SqlServerQueryBulkCopyParams
            {
                SourceDBId = LordarenDatabases.EdeOld,
                SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.MAJIC_PROG;",
                SourceSqlReaderCommand = "SELECT * FROM progs.MAJIC_PROG;",
                DestinationTableName = "majic.PROG_ELEMENTS",
                BatchSize = 10,
                NotifyAfter = 10,
                TimeOut = 0,
                Options = SqlBulkCopyOptions.CheckConstraints,
            };
            EnqueueBulkCopy(bcp);
        }

        /// <summary>
        /// Receives the two columns selected in HashPassword_AD_USERS, which Dapper matches by name
        /// to these properties.
        /// </summary>
        private class UserData
        {
            public int Id { get; set; }
            public Guid UserGuid { get; set; }
        }
    }
}
