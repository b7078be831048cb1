/*
 * Moves the majic schema of the InfraElevage database forward by one step. The primary keys of
 * PROGRAMMES, ELEMENTS, TABLES and INSTRUCTIONS become Id, and the columns that point at them get
 * ...Id names. All five tables get user tracking columns, and new local-database columns are
 * filled in. FillSqlCommandsAsync looks up the system user once, then calls one private method per
 * table and three data methods. Each of these only adds SQL to the command list through the
 * base-class Enqueue helpers, so call order sets command order. Foreign keys are dropped in the
 * parent table's method before its primary key is rebuilt, and recreated in the child table's
 * method once the parent has its new Id key. Besides the user lookup, only
 * Maj_Tables_SqlEffacement reads from the database while the list is built.
 */
using GallaTor.Data;
using GallaTor.Data.SqlServer;
using GallaTor.Domain.Authorization.StrongIds;
using Lordaren.Core.Data;
using System.Data;
using System.Text.RegularExpressions;

namespace Lordaren.InfraElevage.Data.Migrations;

internal class Migrate0003To0004 : BaseSqlServerDapperUpdater
{
    /// <summary>
    /// Binds the migration to the InfraElevage database; every statement below names its tables as
    /// majic.X without a database prefix, so they resolve in that database.
    /// </summary>
    public Migrate0003To0004(IServiceProvider serviceProvider)
        : base(LordarenDatabases.InfraElevage, serviceProvider)
    { }

    /// <summary>
    /// Only the system-user lookup is awaited; every Maj_ call after it runs synchronously and adds
    /// its statements in the order written.
    /// </summary>
    protected async override Task FillSqlCommandsAsync(CancellationToken cancellationToken = default)
    {
        // Taken once, so every EnqueueAddUserTrackingColumns call in this migration receives the
        // same local timestamp.
        DateTime dt = DateTime.Now;
        // The id of the user whose login is 'system' is passed, together with dt, to each
        // EnqueueAddUserTrackingColumns call below.
        UserId systemUser = new UserId(await DB.ExecuteScalarAsync<int>("SELECT Id FROM auth.USERS WHERE Login='system';"));

        // The order of the five table methods matters. PROGRAMMES and ELEMENTS drop the foreign
        // keys that point at them before rebuilding their keys. PROG_ELEMENTS and TABLES recreate
        // those keys against the renamed Id columns, and INSTRUCTIONS recreates the key to TABLES
        // that Maj_TABLES dropped. Running Maj_TABLES before Maj_ELEMENTS, for example, would
        // create TABLES_fk against ELEMENTS.Id before that column exists.
        Maj_PROGRAMMES(systemUser, dt);
        Maj_ELEMENTS(systemUser, dt);
        Maj_PROG_ELEMENTS(systemUser, dt);
        Maj_TABLES(systemUser, dt);
        Maj_INSTRUCTIONS(systemUser, dt);

        // The data updates come after all schema changes, because they write BDProcDebut,
        // BDProcFin and BDLocale and filter on the renamed Id and ElementId columns.
        Maj_Element_BdLocale();
        Maj_Table_BdLocale();
        Maj_Tables_SqlEffacement();
    }

    private void Maj_PROGRAMMES(UserId systemUser, DateTime dt)
    {
        // The PROG_ELEMENTS rows of programme DI are deleted before the programme itself, while
        // the old foreign keys are still in place, so no link row is left pointing at a removed
        // programme.
        Enqueue("DELETE FROM majic.PROG_ELEMENTS WHERE CdProg='DI';");
        Enqueue("DELETE FROM majic.PROGRAMMES WHERE IdProg='DI';");

        // A primary key cannot be dropped while a foreign key references it, so PROG_ELEMENTS_fk2
        // goes first. Maj_PROG_ELEMENTS later creates the key to PROGRAMMES.Id under the name
        // PROG_ELEMENTS_fk.
        EnqueueDropForeignKey("majic", "PROG_ELEMENTS", "PROG_ELEMENTS_fk2");
        EnqueueDropPrimaryKey("majic", "PROGRAMMES", "PROGRAMMES_pk", true);
        EnqueueRenameColumn("majic", "PROGRAMMES", "IdProg", "Id");
        EnqueueCreatePrimaryKey("majic", "PROGRAMMES", "PROGRAMMES_pk", "Id");
        EnqueueAddUserTrackingColumns("majic", "PROGRAMMES", systemUser, dt);
        EnqueueAddRowVersion("majic", "PROGRAMMES");
        // Each table method ends with the rebuild, after all of that table's key, column and
        // tracking changes.
        EnqueueRebuildTable("majic", "PROGRAMMES");
    }

    private void Maj_ELEMENTS(UserId systemUser, DateTime dt)
    {
        // Both foreign keys that reference ELEMENTS are dropped before ELEMENTS_pk. Afterwards
        // ELEMENTS is referenced by PROG_ELEMENTS_fk2 and TABLES_fk, recreated in
        // Maj_PROG_ELEMENTS and Maj_TABLES.
        EnqueueDropForeignKey("majic", "PROG_ELEMENTS", "PROG_ELEMENTS_fk");
        EnqueueDropForeignKey("majic", "TABLES", "TABLES_fk");
        EnqueueDropPrimaryKey("majic", "ELEMENTS", "ELEMENTS_pk", true);
        EnqueueRenameColumn("majic", "ELEMENTS", "IdElement", "Id");
        EnqueueCreatePrimaryKey("majic", "ELEMENTS", "ELEMENTS_pk", "Id");
        // The old BDLocale values of ELEMENTS are dropped here, not copied. Per-table values for
        // the new TABLES.BDLocale come from Maj_Table_BdLocale instead.
        EnqueueDropColumn("majic", "ELEMENTS", "BDLocale", true);
        // Two database-name columns replace it, one tied to the start procedure and one to the end
        // procedure; Maj_Element_BdLocale fills them for listed elements.
        EnqueueCreateColumn("majic", "ELEMENTS", "BDProcDebut", "varchar(30)", true);
        EnqueueCreateColumn("majic", "ELEMENTS", "BDProcFin", "varchar(30)", true);
        EnqueueAddColumnDescription("majic", "ELEMENTS", "BDProcDebut", "Nom de la base de données locale rattachée à la procédure stockée de début de traitement de cet élément.");
        EnqueueAddColumnDescription("majic", "ELEMENTS", "BDProcFin", "Nom de la base de données locale rattachée à la procédure stockée de fin de traitement de cet élément.");
        // The column is made nullable before the next statement sets it to NULL; setting NULL on a
        // NOT NULL column would make that UPDATE fail.
        Enqueue("ALTER TABLE majic.ELEMENTS ALTER COLUMN ModeRechargement tinyint NULL;");
        // This runs before Maj_Element_BdLocale, so an element with TypePanel=1 whose id is listed
        // there still ends up with a BDProcDebut or BDProcFin value.
        Enqueue("UPDATE majic.ELEMENTS SET BDProcDebut=NULL, BDProcFin=NULL, ModeRechargement=NULL WHERE (TypePanel=1);");
        EnqueueAddUserTrackingColumns("majic", "ELEMENTS", systemUser, dt);
        EnqueueAddRowVersion("majic", "ELEMENTS");
        EnqueueRebuildTable("majic", "ELEMENTS");
    }

    private void Maj_PROG_ELEMENTS(UserId systemUser, DateTime dt)
    {
        // The renamed columns keep their values, which match the parent values now held under Id
        // in PROGRAMMES and ELEMENTS.
        EnqueueRenameColumn("majic", "PROG_ELEMENTS", "CdProg", "ProgrammeId");
        EnqueueRenameColumn("majic", "PROG_ELEMENTS", "CdElement", "ElementId");
        EnqueueDropUniqueKey("majic", "PROG_ELEMENTS", "PROG_ELEMENTS_uq", true);
        EnqueueDropColumn("majic", "PROG_ELEMENTS", "NomUtil", true);
        // The composite primary key replaces the dropped unique key; creating it fails if any
        // (ProgrammeId, ElementId) pair is duplicated or holds NULL.
        EnqueueCreatePrimaryKey("majic", "PROG_ELEMENTS", "PROG_ELEMENTS_pk", "ProgrammeId, ElementId");
        // Every foreign key created by this migration is given the same pair of actions, NoAction
        // then Cascade.
        EnqueueCreateForeignKey("majic", "PROG_ELEMENTS", "PROG_ELEMENTS_fk", "ProgrammeId", "majic", "PROGRAMMES", "Id",
            ForeignKeyAction.NoAction, ForeignKeyAction.Cascade);
        EnqueueCreateForeignKey("majic", "PROG_ELEMENTS", "PROG_ELEMENTS_fk2", "ElementId", "majic", "ELEMENTS", "Id",
            ForeignKeyAction.NoAction, ForeignKeyAction.Cascade);
        // PROG_ELEMENTS is the one table here that gets tracking columns without a row-version
        // column.
        EnqueueAddUserTrackingColumns("majic", "PROG_ELEMENTS", systemUser, dt);
        EnqueueRebuildTable("majic", "PROG_ELEMENTS");
    }

    private void Maj_TABLES(UserId systemUser, DateTime dt)
    {
        // INSTRUCTIONS_fk is dropped before TABLES_pk so the key can be rebuilt; Maj_INSTRUCTIONS
        // recreates it against TABLES.Id.
        EnqueueDropForeignKey("majic", "INSTRUCTIONS", "INSTRUCTIONS_fk");
        EnqueueDropPrimaryKey("majic", "TABLES", "TABLES_pk", true);
        EnqueueRenameColumn("majic", "TABLES", "IdTable", "Id");
        EnqueueCreatePrimaryKey("majic", "TABLES", "TABLES_pk", "Id");
        // TABLES_fk was dropped in Maj_ELEMENTS. It is recreated only now, once ELEMENTS.Id exists
        // and the column here carries its new name.
        EnqueueRenameColumn("majic", "TABLES", "CdElement", "ElementId");
        EnqueueCreateForeignKey("majic", "TABLES", "TABLES_fk", "ElementId", "majic", "ELEMENTS", "Id",
            ForeignKeyAction.NoAction, ForeignKeyAction.Cascade);
        // Rows of TABLES not named in Maj_Table_BdLocale keep whatever value this column creation,
        // with its extra arguments false and "XXX", gives them.
        EnqueueCreateColumn("majic", "TABLES", "BDLocale", "varchar(30)", true, false, "XXX");
        EnqueueAddColumnDescription("majic", "TABLES", "BDLocale", "Nom de la base de donnée locale de destination.");
        EnqueueAddUserTrackingColumns("majic", "TABLES", systemUser, dt);
        EnqueueAddRowVersion("majic", "TABLES");
        EnqueueRebuildTable("majic", "TABLES");
    }

    private void Maj_INSTRUCTIONS(UserId systemUser, DateTime dt)
    {
        EnqueueDropPrimaryKey("majic", "INSTRUCTIONS", "INSTRUCTIONS_pk", true);
        EnqueueRenameColumn("majic", "INSTRUCTIONS", "IdInstructionSql", "Id");
        EnqueueCreatePrimaryKey("majic", "INSTRUCTIONS", "INSTRUCTIONS_pk", "Id");
        EnqueueRenameColumn("majic", "INSTRUCTIONS", "CdTable", "TableId");
        // After the rename the column is narrowed to tinyint NOT NULL. Existing values must be
        // non-null and between 0 and 255, or the ALTER fails.
        EnqueueRenameColumn("majic", "INSTRUCTIONS", "CdConnexion", "DbConnexion");
        Enqueue("ALTER TABLE majic.INSTRUCTIONS ALTER COLUMN DbConnexion tinyint NOT NULL;");
        // The unique index is dropped before Ordre is altered and rebuilt afterwards on (TableId,
        // Ordre), because SQL Server rejects altering a column an index depends on. The rebuild
        // fails if two instructions of one table share an Ordre.
        EnqueueDropIndex("majic", "INSTRUCTIONS", "INSTRUCTIONS_uq", true);
        Enqueue("ALTER TABLE majic.INSTRUCTIONS ALTER COLUMN Ordre tinyint NOT NULL;");
        EnqueueCreateUniqueIndex("majic", "INSTRUCTIONS", "INSTRUCTIONS_uq", "TableId, Ordre");
        // The column is made int before the multiplication by 3600, the number of seconds in an
        // hour: 2 becomes 7200. Any value above 596523 would exceed the int range and make the
        // UPDATE fail.
        Enqueue("ALTER TABLE majic.INSTRUCTIONS ALTER COLUMN TimeOut int NOT NULL;");
        Enqueue("UPDATE majic.INSTRUCTIONS SET TimeOut=(TimeOut*3600);");
        EnqueueUpdateColumnDescription("majic", "INSTRUCTIONS", "TimeOut", "Time out maximum en secondes pour l'exécution de cette instruction.");
        EnqueueCreateForeignKey("majic", "INSTRUCTIONS", "INSTRUCTIONS_fk", "TableId", "majic", "TABLES", "Id",
            ForeignKeyAction.NoAction, ForeignKeyAction.Cascade);
        EnqueueAddUserTrackingColumns("majic", "INSTRUCTIONS", systemUser, dt);
        EnqueueAddRowVersion("majic", "INSTRUCTIONS");
        EnqueueRebuildTable("majic", "INSTRUCTIONS");
    }

    /// <summary>
    /// Sets, for a fixed list of element ids, which local database goes with the start or end
    /// procedure. Only element 88 gets a BDProcDebut; all other updates fill BDProcFin, with
    /// ArsoeIpg for most and ArsoePerf for 76, 96 and 108.
    /// </summary>
    private void Maj_Element_BdLocale()
    {
        const int ELE_CONTROL_IPG = 88; // Contrôle des données
        const int ELE_ARSOE_IPG = 2; // Export Arsoé
        const int ELE_ARSOE_IPG_ETAPE2 = 3; // Export Arsoé (Etape 2)
        const int ELE_ARSOE_CPB = 74; // Export CPB Arsoé
        const int ELE_APPRO_DATA = 11; // Récupération des appro-cohériences
        const int ELE_PERF_ARSOE = 50; // Export des performances individuelles délgués Arsoé
        const int ELE_OEUF_ILOTS_ARSOE = 49; // Export des oeufs sur ilots vers Arsoé
        const int ELE_EFFEC_ARSOE = 30; // Export effectifs vers Arsoé
        const int ELE_ALIMARSOE_CONSORG = 81; // Export des consommations Arsoé
        const int ELE_MOUV_ANIM_ARSOE = 44; // Export des mouvements d'animaux
        const int ELE_TRAIT_PREV_ARSOE = 52; // Export des traitements prévus vers Arsoé
        const int ELE_TRAIT_ARSOE = 51; // Export des traitements réalisés vers Arsoé
        const int ELE_VACCINS_ARSOE = 23; // Export des lignées de vaccins
        const int ELE_IPG2_CONSORG_TEST = 76; // Mise à jour des consommations suite aux pesées validées TMP_MAJ_Conso_Consorg (Tests)
        const int ELE_HOROK = 96; // Export des bouveries terminées vers Arsoé Horok
        const int ELE_AGENDA_PERF_ARSOE = 108; // Export des agendas de performance vers Arsoé

        // Each UPDATE targets one row by Id, and an id absent from ELEMENTS matches no row without
        // raising an error. The database names go in as literals and must fit in varchar(30).
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcDebut='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_CONTROL_IPG};");

        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_ARSOE_IPG};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_ARSOE_IPG_ETAPE2};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_APPRO_DATA};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_VACCINS_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_EFFEC_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_MOUV_ANIM_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_OEUF_ILOTS_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_PERF_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_TRAIT_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_TRAIT_PREV_ARSOE};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_ARSOE_CPB};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoePerf}' WHERE Id={ELE_IPG2_CONSORG_TEST};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id={ELE_ALIMARSOE_CONSORG};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoeIpg}' WHERE Id=84;");

        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoePerf}' WHERE Id={ELE_HOROK};");
        Enqueue($"UPDATE majic.ELEMENTS SET BDProcFin='{LordarenDatabases.ArsoePerf}' WHERE Id={ELE_AGENDA_PERF_ARSOE};");
    }

    /// <summary>
    /// Fills TABLES.BDLocale in two passes: every table of an element by ElementId, then single
    /// tables by Id. The targets are ArsoeIpg, ArsoeIpg2, ArsoePerf and ArsoeCpb, each inserted as
    /// a literal that must fit in varchar(30).
    /// </summary>
    private void Maj_Table_BdLocale()
    {
        const int ELE_CONTROL_IPG = 88;    // Contrôle des données
        const int ELE_ARSOE_IPG = 2;       // Export Arsoé
        const int ELE_ARSOE_IPG_ETAPE2 = 3; // Export Arsoé (Etape 2)
        const int ELE_APPRO_DATA = 11;     // Récupération des appro-cohériences
        const int ELE_VACCINS_ARSOE = 23;  // Export des lignées de vaccins
        const int ELE_OEUF_ILOTS_ARSOE = 49; // Export des oeufs sur ilots vers Arsoé
        const int ELE_EFFEC_ARSOE = 30;    // Export effectifs vers Arsoé
        const int ELE_TRAIT_ARSOE = 51;    // Export des traitements réalisés vers Arsoé
        const int ELE_TRAIT_PREV_ARSOE = 52; // Export des traitements prévus vers Arsoé
        const int ELE_ARSOE_CPB = 74;      // Export CPB Arsoé

        const int ELE_PERF_IPG2 = 28;      // Récupération des sessions de pesées
        const int ELE_PERF_ARSOE = 50;     // Export des performances individuelles délgués Arsoé
        const int ELE_HOROK = 96;          // Export des bouveries terminées vers Arsoé Horok
        const int ELE_AGENDA_PERF_ARSOE = 108; // Export des agendas de performance vers Arsoé

        const int ELE_RECHARGE = 10;       // Rechargement de la base suivant le fichier StatutsArchivage
        const int ELE_PESEE_VALIDE = 32;   // Mise à jour des pesées validées (MAJ_Pesee)
        const int ELE_PESEE_VALIDE2 = 55;  // Mise à jour des pesées validées Uniporc (MAJ_Pesee2)
        const int ELE_PESEE_INVALID = 59;  // Mise à jour des pesées invalidées (MAJ_Pesee_INVALIDE)
        const int ELE_CROIS_VALIDE = 62;   // Mise à jour de la croissance suite aux pesées validées (MAJ_Croissance)
        const int ELE_IPG2_CONSORG = 75;   // Mise à jour des consommations suite aux pesées validées (MAJ_Conso_Consorg)
        const int ELE_IPG2_CONSORG_TEST = 76; // Mise à jour des consommations suite aux pesées validées TMP_MAJ_Conso_Consorg (Tests)
        const int ELE_IPG2_TMP_PESEE = 78; // Mise à jour des pesees validées allotées (TMP_MAJ_Pesee)
        const int ELE_IPG2_AGENDA = 80;    // Mise à jour des dates d'agendas
        const int ELE_IPG2_STATUT = 86;    // Mise à jour des temps morts suite à la présence des pesées en statut 31 (MAJ_Statuts_Archivage)
        const int ELE_ARSOE_LOT_A_SVG = 113; // Export des lots à sevrer vers Arsoé
        const int ELE_ARSOE_LOT_A_SVG3 = 114; // Export des lots à sevrer vers Arsoé (problèmes sanitaires uniquement)
        const int ELE_ARSOE_LOT_A_SANTE = 117; // Export des lots à sevrer vers Arsoé à partir d'une table d'ods existante

        const int ELE_VENTE_ALLOT = 127;    // Export des ventes allotées vers Arsoé
        const int ELE_PESEES_VENDUS = 129;  // Récupération des pesées des lots vendus

        // Filters on the ElementId name given in Maj_TABLES, so one statement changes every table
        // owned by that element, or none if the element owns no table.
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_ARSOE_IPG};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_ARSOE_IPG_ETAPE2};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_RECHARGE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_APPRO_DATA};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=13;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=22;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_VACCINS_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=24;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=25;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg2}' WHERE ElementId={ELE_PERF_IPG2};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_EFFEC_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_PESEE_VALIDE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=34;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg2}' WHERE ElementId=43;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE ElementId=46;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE ElementId=47;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=48;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_OEUF_ILOTS_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_PERF_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_TRAIT_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_TRAIT_PREV_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE ElementId=53;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_PESEE_VALIDE2};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=58;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_PESEE_INVALID};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg2}' WHERE ElementId=60;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=61;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_CROIS_VALIDE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=64;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=66;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=67;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=69;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=71;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=73;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_ARSOE_CPB};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_IPG2_CONSORG};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_IPG2_CONSORG_TEST};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_IPG2_TMP_PESEE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_IPG2_AGENDA};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=84;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_IPG2_STATUT};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=87;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_CONTROL_IPG};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=90;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE ElementId=91;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=94;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=95;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_HOROK};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=97;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=98;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=100;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=104;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId=106;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_AGENDA_PERF_ARSOE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=109;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=110;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=111;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_ARSOE_LOT_A_SVG};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_ARSOE_LOT_A_SVG3};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE ElementId=115;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=116;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId={ELE_ARSOE_LOT_A_SANTE};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=119;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=121;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=124;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=125;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=126;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE ElementId={ELE_VENTE_ALLOT};");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE ElementId=128;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg2}' WHERE ElementId={ELE_PESEES_VENDUS};");

        // These per-table updates run after the per-element pass, so a table named here ends with
        // the value given here, even if its element was set to another database above.
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE Id=17;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE Id=73;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoePerf}' WHERE Id=77;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE Id=1;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE Id=7;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeIpg}' WHERE Id=102;");
        Enqueue($"UPDATE majic.TABLES SET BDLocale='{LordarenDatabases.ArsoeCpb}' WHERE Id=103;");
    }

    /// <summary>
    /// Reduces each stored SqlEffacement statement to its WHERE condition, then renames the column
    /// to CondEffacement. The SELECT runs at once against the current schema and so still uses
    /// IdTable. Each generated UPDATE uses Id, the name set by Maj_TABLES, and writes SqlEffacement
    /// before the rename enqueued at the end.
    /// </summary>
    private void Maj_Tables_SqlEffacement()
    {
        DataTable dt = DB.GetDataTable("SELECT IdTable, SqlEffacement FROM majic.TABLES WHERE SqlEffacement IS NOT NULL;");
        // Only a missing result stops here: with no stored statements, no row is rewritten, but the
        // rename and the description below are still enqueued.
        if (dt == null)
            return;

        // Remplacer les valeurs
        foreach (DataRow dr in dt.Rows)
        {
            string id = dr["IdTable"].ToString()!;
            string val = dr["SqlEffacement"].ToString()!;

            // The match ignores case and keeps all that follows the first WHERE, a subquery's own
            // WHERE included. For example, "DELETE FROM x.T WHERE A=1;" yields " A=1;", and a
            // statement without WHERE yields an empty condition.
            var match = Regex.Match(val, @"\bWHERE\b(.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string condition = match.Groups[1].Value.Trim();
            // Worked through: "DELETE FROM x.T WHERE C='a';" gives the group " C='a';", then
            // "C='a';" after trimming, "C='a'" once semicolons are removed, and "C=''a''" after
            // the quotes are doubled. The UPDATE literal therefore stores C='a'. Every semicolon
            // is removed, including one inside a string literal.
            condition = condition.Replace(";", string.Empty).Replace("'", "''");

            // The id is the row's IdTable value as text, inserted unquoted, and matched against
            // the Id column that Maj_TABLES renamed from IdTable.
            Enqueue($"UPDATE majic.TABLES SET SqlEffacement='{condition}' WHERE Id={id};");
        }

        // Enqueued after the loop, so every rewrite above still names the column SqlEffacement.
        EnqueueRenameColumn("majic", "TABLES", "SqlEffacement", "CondEffacement");
        EnqueueUpdateColumnDescription("majic", "TABLES", "CondEffacement", "Conditions d'effacement (après la clause 'WHERE' d'une instruction SQL).");
    }
}
