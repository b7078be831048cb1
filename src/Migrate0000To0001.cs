/*
 * Builds the first update of the InfraElevage database. It documents the process and auth tables
 * and moves the authentication data from the EdeOld database into the auth schema. FillSqlCommands
 * calls one helper per table in a fixed order. The process helpers only record descriptions, while
 * each auth helper also bulk-copies rows from an EdeOld table, and some first create indexes. A
 * stored procedure, an application row and two administrator flags come last. The order matters
 * because PERMISSIONS resolves its resource ids against the RESSOURCES rows copied earlier, and
 * the closing UPDATE relies on USERS having kept the source user ids.
 */
using GallaTor.Data;
using GallaTor.Data.SqlServer;

using Lordaren.Core.Data;

using Microsoft.Data.SqlClient;

using System;

namespace Lordaren.InfraElevage.Data.Migrations;

/// <summary>
/// Update step whose work is entirely the commands built in FillSqlCommands. It issues no CREATE
/// TABLE, so the process and auth tables it documents, alters and fills must already exist with the
/// named columns and the PERMISSIONS_uq and PERMISSIONS_fk2 constraints it drops.
/// </summary>
internal class Migrate0000To0001: BaseSqlServerDapperUpdater
{
  /// <summary>
  /// Declares exact version requirements on two neighbouring databases: EdeOld at 84 and
  /// InterServicesOld at 184. Every bulk copy below reads from EdeOld, so its progs.AUTH_* tables
  /// must have the columns the source queries select.
  /// </summary>
  public Migrate0000To0001(IServiceProvider serviceProvider): base(LordarenDatabases.InfraElevage, serviceProvider)
  {
    AddNeighborDbRequirement(LordarenDatabases.EdeOld, 84, DbVersionRequirement.Exact);
    AddNeighborDbRequirement(LordarenDatabases.InterServicesOld, 184, DbVersionRequirement.Exact);
  }

  /// <summary>
  /// Helpers run in dependency order. APPLICATIONS comes before RESSOURCES and ROLES, which
  /// reference application ids. USERS and ROLES come before USER_ROLES. RESSOURCES comes before
  /// PERMISSIONS, whose UPDATE joins on the copied resources. The final two statements come last
  /// because they need the copied APPLICATIONS and USERS rows.
  /// </summary>
  protected override void FillSqlCommands()
  {
    PostInit_JOBS();
    PostInit_JOB_TYPES();
    PostInit_APPLICATIONS();
    PostInit_RESSOURCES();
    PostInit_USERS();
    PostInit_ROLES();
    PostInit_USER_ROLES();
    PostInit_PERMISSIONS();
    Create_Procedures();
    
    // Insertions liées à GESTIPG:
    Enqueue("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES ('GestIPG v6', 'GESTIPG_V6');");
    // Ids 1 and 19 are source IdUser values, which stay valid because the USERS copy uses
    // KeepIdentity. Every copied user was loaded with IsAdministrator 0, so these two are the only
    // administrators after this step.
    Enqueue("UPDATE auth.USERS SET IsAdministrator=1 WHERE Id IN (1, 19);");
  }

  /// <summary>
  /// JOBS and JOB_TYPES get descriptions only; no rows are copied into them here.
  /// </summary>
  private void PostInit_JOBS()
  {
    EnqueueAddTableDescription( "process",  "JOBS",  "Table regroupant les jobs." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "Id",  "Identifiant unique du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "JobTypeId",  "Identifiant du type de job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "UserCreation",  "Identifiant de l'utilisateur qui a créé le job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "DtCreation",  "Date et heure de création du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "LogLevel",  "Niveau de log souhaité pour lors de l'exécution du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "Options",  "Options complémentaires permettant de définir un job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "MailIfSuccess",  "Adresses mail des destinataires (séparés par ';') du rapport de fin de traitement sans erreur." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "MailIfFailure",  "Adresses mail des destinataires (séparés par ';') du rapport de fin de traitement avec erreur." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "StartTime",  "Date et heure de démarrage du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "StartRunnerId",  "Identifiant unique du JobRunner qui a démarré le traitement du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "EndTime",  "Date et heure de fin du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "ResultCode",  "Code résultat suite à l'exécution du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "ResultMessage",  "Message lié au résultat de l'exécution du job." );
    EnqueueAddColumnDescription( "process",  "JOBS",  "RV",  "RowVersion pour le suivi des modifications." );
  }

  private void PostInit_JOB_TYPES()
  {
    EnqueueAddTableDescription( "process",  "JOB_TYPES",  "Table regroupant les types de jobs." );
    EnqueueAddColumnDescription( "process",  "JOB_TYPES",  "Id",  "Identifiant unique du type de job." );
    EnqueueAddColumnDescription( "process",  "JOB_TYPES",  "Priority",  "Indice de priorité de ce type de job (plus le nombre est faible, plus le type de job est prioritaire)." );
    EnqueueAddColumnDescription( "process",  "JOB_TYPES",  "Name",  "Nom du type de job." );
    EnqueueAddColumnDescription( "process",  "JOB_TYPES",  "Description",  "Description du type de job." );
    EnqueueAddColumnDescription( "process",  "JOB_TYPES",  "RV",  "RowVersion pour le suivi des modifications." );
  }

  /// <summary>
  /// Documents APPLICATIONS and copies progs.AUTH_APPLICATION into it, renaming IdApplication to Id
  /// and CodeApplication to Code.
  /// </summary>
  private void PostInit_APPLICATIONS()
  {
    EnqueueAddTableDescription("auth", "APPLICATIONS", "Représente les différentes applications qui utilisent cette base de données.");
    EnqueueAddColumnDescription( "auth",  "APPLICATIONS",  "Id",  "Identifiant unique de l'application." );
    EnqueueAddColumnDescription( "auth",  "APPLICATIONS",  "Nom",  "Nom de l'application." );
    EnqueueAddColumnDescription( "auth",  "APPLICATIONS",  "Code",  "Code unique de l'application." );
    EnqueueAddColumnDescription( "auth",  "APPLICATIONS",  "RV",  "RowVersion pour le suivi des modifications." );

    // KeepIdentity keeps IdApplication as the Id, so the CdApplication values later copied into
    // RESSOURCES and ROLES still point at the right application. The count query covers the same
    // unfiltered table as the reader, so both see the same rows. Every copy here shares BatchSize
    // 5, NotifyAfter 5 and TimeOut 0. In SqlBulkCopy terms, 12 source rows would go in batches of
    // 5, 5 and 2, with a progress notification after every 5 rows.
    SqlServerQueryBulkCopyParams bulkCopyParams = new()
    {
      SourceDBId = LordarenDatabases.EdeOld,
      SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.AUTH_APPLICATION;",
      SourceSqlReaderCommand = """
          SELECT IdApplication AS Id, Nom, CodeApplication AS Code 
          FROM progs.AUTH_APPLICATION;
          """,
      DestinationTableName = "auth.APPLICATIONS",
      BatchSize = 5,
      NotifyAfter = 5,
      TimeOut = 0,
      Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints
    };

    EnqueueBulkCopy(bulkCopyParams);
  }

  private void PostInit_RESSOURCES()
  {
    EnqueueAddTableDescription("auth", "RESSOURCES", "Représente les ressources disponibles pour les rôles d'utilisateurs.");
    EnqueueAddColumnDescription( "auth",  "RESSOURCES",  "Id",  "Identifiant unique de la ressource." );
    EnqueueAddColumnDescription( "auth",  "RESSOURCES",  "ApplicationId",  "Identifiant de l'application à laquelle appartient cette ressource." );
    EnqueueAddColumnDescription( "auth",  "RESSOURCES",  "Code",  "Code de cette ressource." );
    EnqueueAddColumnDescription( "auth",  "RESSOURCES",  "Libelle",  "Libellé de cette ressource." );
    EnqueueAddColumnDescription( "auth",  "RESSOURCES",  "RV",  "RowVersion pour le suivi des modifications." );

    // Unlike the other copies, this one omits KeepIdentity and selects NULL for Id, so the
    // destination assigns new resource ids. Source resources are then identifiable only by the
    // pair ApplicationId and Code (the old IdTypeDroit), which is why PERMISSIONS later matches on
    // that pair instead of copying an id.
    SqlServerQueryBulkCopyParams bulkCopyParams = new()
    {
      SourceDBId = LordarenDatabases.EdeOld,
      SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.AUTH_TYPEDROITS;",
      SourceSqlReaderCommand = """
          SELECT NULL AS Id, 
                                              CdApplication AS ApplicationId, 
                                              IdTypeDroit AS Code, 
                                              Libelle
                                       FROM progs.AUTH_TYPEDROITS;
          """,
      DestinationTableName = "auth.RESSOURCES",
      BatchSize = 5,
      NotifyAfter = 5,
      TimeOut = 0,
      Options = SqlBulkCopyOptions.CheckConstraints
    };

    EnqueueBulkCopy(bulkCopyParams);
  }

  /// <summary>
  /// Documents USERS, creates two nonclustered indexes on CdOrganisme and Active, then copies the
  /// EdeOld users.
  /// </summary>
  private void PostInit_USERS()
  {
    EnqueueAddTableDescription("auth", "USERS", "Représente les utilisateurs.");
    EnqueueAddColumnDescription( "auth",  "USERS",  "Id",  "Identifiant unique de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "UserGuid",  "Identifiant unique de l'utilisateur sous forme de Guid." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "IsAdministrator",  "Indique si l'utilisateur est un administrateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "AccountType",  "Indique le type de compte (AD = Domaine Active Directory, LP = Login/Password)." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "Active",  "Indique si l'utilisateur est actif ou non." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "Login",  "Login qui permet d'identifier l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "HashedPassword",  "Mot de passe crypté." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "Domaine",  "Domaine de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "NomCourt",  "Nom court de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "Nom",  "Nom de famille de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "Prenom",  "Prénom de l'utilisateur" );
    EnqueueAddColumnDescription( "auth",  "USERS",  "CdOrganisme",  "Identifiant de l'organisme d'appartenance de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "AllowedOrganismes",  "Liste des identifiants d'autres organismes pour lesquels l'utilisateur est autorisé." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "Courriel",  "Adresse mail de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "IdentifiantOctagri",  "Identifiant OCTAGRI de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "LastAuthRequest",  "Date et heure de la dernière authentification réussie de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USERS",  "RV",  "RowVersion pour le suivi des modifications." );

    // The indexes are created before the bulk copy, so they are filled as rows arrive. All six
    // indexes in this step use the same WITH options; ONLINE = OFF means the table is not
    // available to other queries while each index is built.
    this.EnqueueWithInfo("""
      CREATE NONCLUSTERED INDEX USERS_idx ON auth.USERS
        (CdOrganisme)
      WITH (
        PAD_INDEX = OFF,
        DROP_EXISTING = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON)
      ON [PRIMARY]
      """);
    this.EnqueueWithInfo("""
      CREATE NONCLUSTERED INDEX USERS_idx2 ON auth.USERS
        (Active)
      WITH (
        PAD_INDEX = OFF,
        DROP_EXISTING = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON)
      ON [PRIMARY]
      """);

    // Every copied user gets a new GUID from NEWID(), account type 'AD', IsAdministrator 0, and
    // NULL for the password hash and last authentication. The login comes from WindowsIdentity.
    // The NULL password is converted to varchar(128) because an untyped NULL in a SQL Server
    // SELECT is typed int. KeepIdentity keeps IdUser as Id, which USER_ROLES and the final UPDATE
    // rely on.
    SqlServerQueryBulkCopyParams bulkCopyParams = new()
    {
      SourceDBId = LordarenDatabases.EdeOld,
      SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.AUTH_USERS;",
      SourceSqlReaderCommand = """
          SELECT IdUser AS Id,
                                              NEWID() AS UserGuid,
                                              0 AS IsAdministrator,
                                              'AD' AS AccountType,
                                              Active,
                                              WindowsIdentity AS Login,
                                              CONVERT(varchar(128), NULL) AS HashedPassword,
                                              Domaine,
                                              NomCourt,
                                              Nom,
                                              Prenom,
                                              CdOrganisme,
                                              AllowedOrganismes,
                                              Courriel,
                                              IdentifiantOctagri,
                                              NULL AS LastAuthRequest
                                       FROM progs.AUTH_USERS;
          """,
      DestinationTableName = "auth.USERS",
      BatchSize = 5,
      NotifyAfter = 5,
      TimeOut = 0,
      Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints
    };

    EnqueueBulkCopy(bulkCopyParams);
  }

  private void PostInit_ROLES()
  {
    EnqueueAddTableDescription("auth", "ROLES", "Représente les rôles qui peuvent être affectés à des utilisateurs.");
    EnqueueAddColumnDescription( "auth",  "ROLES",  "Id",  "Identifiant unique du rôle." );
    EnqueueAddColumnDescription( "auth",  "ROLES",  "ApplicationId",  "Identifiant de l'application à laquelle ce rôle est rattaché." );
    EnqueueAddColumnDescription( "auth",  "ROLES",  "Code",  "Code d'identification du rôle." );
    EnqueueAddColumnDescription( "auth",  "ROLES",  "Description",  "Description du rôle." );
    EnqueueAddColumnDescription( "auth",  "ROLES",  "RV",  "RowVersion pour le suivi des modifications." );

    // KeepIdentity keeps IdProfil as the role Id, so the CdProfil values copied into USER_ROLES
    // and PERMISSIONS still match. NomProfil becomes the role Code.
    SqlServerQueryBulkCopyParams bulkCopyParams = new()
    {
      SourceDBId = LordarenDatabases.EdeOld,
      SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.AUTH_PROFILS;",
      SourceSqlReaderCommand = """
          SELECT IdProfil AS Id,
                                              CdApplication AS ApplicationId,
                                              NomProfil AS Code,
                                              Description
                                       FROM progs.AUTH_PROFILS;
          """,
      DestinationTableName = "auth.ROLES",
      BatchSize = 5,
      NotifyAfter = 5,
      TimeOut = 0,
      Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints
    };

    EnqueueBulkCopy(bulkCopyParams);
  }

  /// <summary>
  /// Documents USER_ROLES, indexes both of its columns separately, then copies the user-profile
  /// links.
  /// </summary>
  private void PostInit_USER_ROLES()
  {
    EnqueueAddTableDescription("auth", "USER_ROLES", "Représente l'association de rôles à des utilisateurs.");
    EnqueueAddColumnDescription( "auth",  "USER_ROLES",  "UserId",  "Identifiant unique de l'utilisateur." );
    EnqueueAddColumnDescription( "auth",  "USER_ROLES",  "RoleId",  "Identifiant unique du rôle." );
    EnqueueAddColumnDescription( "auth",  "USER_ROLES",  "RV",  "RowVersion pour le suivi des modifications." );

    this.EnqueueWithInfo("""
      CREATE NONCLUSTERED INDEX USER_ROLES_idx ON auth.USER_ROLES
        (UserId)
      WITH (
        PAD_INDEX = OFF,
        DROP_EXISTING = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON)
      ON [PRIMARY]
      """);
    this.EnqueueWithInfo("""
      CREATE NONCLUSTERED INDEX USER_ROLES_idx2 ON auth.USER_ROLES
        (RoleId)
      WITH (
        PAD_INDEX = OFF,
        DROP_EXISTING = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON)
      ON [PRIMARY]
      """);

    // No identity is kept here. The CdUser and CdProfil values are copied as they are and line up
    // with USERS and ROLES only because those two copies kept the source ids. CheckConstraints
    // makes the copy check the table's constraints on each row instead of skipping them.
    SqlServerQueryBulkCopyParams bulkCopyParams = new()
    {
      SourceDBId = LordarenDatabases.EdeOld,
      SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.AUTH_USERPROFILS;",
      SourceSqlReaderCommand ="""
      SELECT CdUser AS UserId,
                                              CdProfil AS RoleId
                                       FROM progs.AUTH_USERPROFILS;
      """,
      DestinationTableName = "auth.USER_ROLES",
      BatchSize = 5,
      NotifyAfter = 5,
      TimeOut = 0,
      Options = SqlBulkCopyOptions.CheckConstraints
    };

    EnqueueBulkCopy(bulkCopyParams);
  }

  /// <summary>
  /// Copies permissions in several stages. The constraints are dropped, two helper columns added,
  /// rows copied with a fixed resource id, real resource ids resolved through a join, the helpers
  /// dropped, and the constraints rebuilt. These steps must stay in this order.
  /// </summary>
  private void PostInit_PERMISSIONS()
  {
    EnqueueAddTableDescription("auth", "PERMISSIONS", "Représente les permissions affectés à une ressource pour un rôle d'application.");

    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Id",  "Identifiant unique de la permission." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "RoleId",  "Identifiant du rôle lié à cette permission." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "RessourceId",  "Identifiant de la ressource liée à cette permission." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Acces",  "Indique si l'accès à la ressource est autorisé." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Visualisation",  "Indique si la visualisation de la ressource est autorisée." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Execution",  "Indique si l'exécution est autorisé pour cette ressource." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Ajout",  "Indique si l'ajout est autorisé au niveau de cette ressource." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Modification",  "Indique si la modification est autorisée au niveau de cette ressource." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Suppression",  "Indique si la suppression est autorisée au niveau de cette ressource." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "Special",  "Indique si une autorisation spécial est permise au niveau de cette ressource." );
    EnqueueAddColumnDescription( "auth",  "PERMISSIONS",  "RV",  "RowVersion pour le suivi des modifications." );

    EnqueueWithInfo("""
      CREATE NONCLUSTERED INDEX DROITS_idx ON auth.PERMISSIONS
        (RoleId)
      WITH (
        PAD_INDEX = OFF,
        DROP_EXISTING = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON)
      ON [PRIMARY]
      """);
    EnqueueWithInfo("""
      CREATE NONCLUSTERED INDEX DROITS_idx2 ON auth.PERMISSIONS
        (RessourceId)
      WITH (
        PAD_INDEX = OFF,
        DROP_EXISTING = OFF,
        STATISTICS_NORECOMPUTE = OFF,
        SORT_IN_TEMPDB = OFF,
        ONLINE = OFF,
        ALLOW_ROW_LOCKS = ON,
        ALLOW_PAGE_LOCKS = ON)
      ON [PRIMARY]
      """);

    // During the copy, every row gets RessourceId 9999. A role with two permissions would then
    // give two (RoleId, 9999) rows and break PERMISSIONS_uq. CheckConstraints would also check
    // PERMISSIONS_fk2 against RESSOURCES on every row. Both constraints are therefore dropped
    // first and recreated at the end of the method.
    Enqueue("ALTER TABLE auth.PERMISSIONS DROP CONSTRAINT PERMISSIONS_uq;");
    Enqueue("ALTER TABLE auth.PERMISSIONS DROP CONSTRAINT PERMISSIONS_fk2;");
    // These helper columns carry the source application and right code, the only key that can
    // locate the resource after RESSOURCES received new ids.
    EnqueueCreateColumn("auth", "PERMISSIONS", "CdApplication", "int", false);
    EnqueueCreateColumn("auth", "PERMISSIONS", "CdTypeDroit", "varchar(50)", false);

    // Columns are selected in the destination's column order, with the two helper columns last
    // because they were just appended. Special is set to 0 and RV to NULL for every row.
    // KeepIdentity keeps IdDroitAffecte as the permission Id.
    SqlServerQueryBulkCopyParams bulkCopyParams = new()
    {
      SourceDBId = LordarenDatabases.EdeOld,
      SourceSqlCountCommand = "SELECT COUNT(*) FROM progs.AUTH_DROITAFFECTE;",
      SourceSqlReaderCommand = """
      SELECT IdDroitAffecte AS Id,
                                              CdProfil AS RoleId, 
                                              9999 AS RessourceId, 
                                              Acces, 
                                              Visualisation, 
                                              Execution, 
                                              Ajout, 
                                              Modification, 
                                              Suppression, 
                                              0 AS Special,
                                              NULL AS RV,
                                              CdApplication,
                                              CdTypeDroit
                                       FROM progs.AUTH_DROITAFFECTE;
      """,
      DestinationTableName = "auth.PERMISSIONS",
      BatchSize = 5,
      NotifyAfter = 5,
      TimeOut = 0,
      Options = SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints
    };

    EnqueueBulkCopy(bulkCopyParams);

    // Replaces 9999 with the real resource Id by matching the helper columns against the
    // ApplicationId and Code copied into RESSOURCES. For example, a permission with CdApplication
    // 3 and CdTypeDroit 'X' gets the Id of the resource whose ApplicationId is 3 and whose Code is
    // 'X'. Rows with no match keep 9999.
    Enqueue("""
      UPDATE auth.PERMISSIONS
                  SET RessourceId = r.Id
                  FROM auth.PERMISSIONS p
                  INNER JOIN auth.RESSOURCES r ON ((p.CdApplication=r.ApplicationId) AND (p.CdTypeDroit=r.Code)) 
      """);

    // The helper columns are dropped only after the UPDATE has used them. Recreating
    // PERMISSIONS_uq on (RoleId, RessourceId) and PERMISSIONS_fk2 to RESSOURCES.Id then requires
    // every row to hold a distinct, existing resource per role.
    EnqueueDropColumn("auth", "PERMISSIONS", "CdApplication", false);
    EnqueueDropColumn("auth", "PERMISSIONS", "CdTypeDroit", false);
    EnqueueCreateUniqueIndex("auth", "PERMISSIONS", "PERMISSIONS_uq", "RoleId, RessourceId");
    EnqueueCreateForeignKey("auth", "PERMISSIONS", "PERMISSIONS_fk2", "RessourceId", "auth", "RESSOURCES", "Id", ForeignKeyAction.NoAction, ForeignKeyAction.NoAction);
  }

  private void Create_Procedures()
  {
    EnqueueWithInfo("""
      CREATE PROCEDURE auth.sp_getused_APPLICATIONS
             @id int
      AS
      BEGIN

           DECLARE @Nb int = 0;

           SET @Nb = @Nb + (SELECT count(*)
                            FROM auth.ROLES
                            WHERE ApplicationId = @id);

           SET @Nb = @Nb + (SELECT count(*)
                            FROM auth.RESSOURCES
                            WHERE ApplicationId = @id);

           SELECT @Nb;

      END
      """);
  }
}
