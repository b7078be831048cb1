/*
 * Checks the statements each upgrade step sends by reading the journal of runs that start at
 * version 0 with the example settings and ExampleSeeds. Most facts share one run, while theories
 * start their own with other command-line arguments or seeds. Entries are indexed by the step's
 * starting version. Transactions()[n] yields entries with their text, parameters, bulk destination
 * and database, and Step(n) yields only texts.
 */
using System.Text.RegularExpressions;

using Lordaren.Core.Data;
using Lordaren.Core.Security;

using Microsoft.Data.SqlClient;

using UpgradeInfraElevage;

namespace Lordaren.InfraElevage.Data.Tests;

/// <summary>
/// What each step sends, in a run from version 0 with the example's settings and seeds.
/// </summary>
public class StepTests
{
  /// <summary>
  /// Lazy starts the shared run once, on the first Value, even when tests run in parallel. Every
  /// test then awaits the same Task, so a failed run fails them all, and no test may change what
  /// the run recorded.
  /// </summary>
  private static readonly Lazy<Task<UpgradeRun>> FullRun = new(() => UpgradeRun.StartAsync());

  [Fact]
  public async Task Step0To1_CopiesTheLegacyAuthorizations_AndRelinksPermissions()
  {
    var run = await FullRun.Value;
    var step = run.Transactions()[0];

    // Exactly one bulk copy per table; KeepIdentity carries the legacy ids over, which is why
    // users 1 and 19 keep their ids.
    var applications = Assert.Single(step, e => e.BulkDestination == "auth.APPLICATIONS");
    Assert.Equal(SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints, applications.BulkOptions);
    Assert.Equal(["GestIPG v5", "Infocentre"], applications.Rows.Select(r => r[1]));
    var users = Assert.Single(step, e => e.BulkDestination == "auth.USERS");
    Assert.Equal(SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints, users.BulkOptions);
    Assert.Equal([1, 19], users.Rows.Select(r => r[0]));
    // Bulk entries stand for their destination table and the others for their text, so the order
    // can be compared across both kinds.
    var texts = step.Select(e => e.BulkDestination ?? e.Text).ToList();
    Assert.Equal(["auth.APPLICATIONS", "auth.RESSOURCES", "auth.USERS", "auth.ROLES", "auth.USER_ROLES", "auth.PERMISSIONS"],
      step.Where(e => e.BulkDestination is not null).Select(e => e.BulkDestination));
    // Enforces the order: permissions copied, then RessourceId relinked, then CdApplication
    // dropped. A missing relink gives -1 and fails the first comparison, and a missing drop gives
    // -1 and fails the second.
    int relink = texts.FindIndex(t => t.Contains("SET RessourceId = r.Id"));
    Assert.True(texts.IndexOf("auth.PERMISSIONS") < relink);
    Assert.True(relink < texts.FindIndex(t => t.Contains("DROP COLUMN CdApplication")));
    Assert.Contains(texts, t => t.StartsWith("CREATE PROCEDURE auth.sp_getused_APPLICATIONS"));
    Assert.Contains("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES ('GestIPG v6', 'GESTIPG_V6');", texts);
    Assert.Contains("UPDATE auth.USERS SET IsAdministrator=1 WHERE Id IN (1, 19);", texts);
    // Column descriptions travel as the @description parameter, so the description text is looked
    // for among parameter values.
    Assert.Contains(step, e => e.Parameters.Values.Contains("Identifiant de l'utilisateur qui a créé le job."));
  }

  [Fact]
  public async Task Step1To2_HashesEachAdUserWithItsOwnGuid_AndCopiesTheMajicTables()
  {
    var run = await FullRun.Value;
    var step = run.Transactions()[1];
    var helper = new LordarenPasswordHelper();

    // Pairs Id=1 with FirstUserGuid and Id=19 with SecondUserGuid; a hash made with the other
    // user's GUID fails both asserts.
    Assert.Contains($"UPDATE auth.USERS SET HashedPassword='{helper.HashPassword("example-generic-password", ExampleSeeds.FirstUserGuid)}' WHERE Id=1;",
      step.Select(e => e.Text));
    Assert.Contains($"UPDATE auth.USERS SET HashedPassword='{helper.HashPassword("example-generic-password", ExampleSeeds.SecondUserGuid)}' WHERE Id=19;",
      step.Select(e => e.Text));
    Assert.Equal("CREATE SCHEMA majic AUTHORIZATION dbo;", step[3].Text);
    Assert.Equal(["majic.PROGRAMMES", "majic.ELEMENTS", "majic.TABLES", "majic.INSTRUCTIONS", "majic.PROG_ELEMENTS"],
      step.Where(e => e.BulkDestination is not null).Select(e => e.BulkDestination));
    // Every read from the legacy progs schema must go to EdeOld.
    Assert.All(step.Where(e => e.Text.Contains("FROM progs.")), e => Assert.Equal(LordarenDatabases.EdeOld, e.Database));
  }

  [Fact]
  public async Task Step2To3_CreatesTheSynonymOnTheConfiguredElevageName_ThenTheView()
  {
    var run = await FullRun.Value;
    var step = run.Step(2);

    Assert.Equal("CREATE SCHEMA remote AUTHORIZATION dbo;", step[0]);
    // The bracketed database name comes from configuration, and the synonym's own name joins the
    // source schema and object with an underscore.
    Assert.Equal("CREATE SYNONYM remote.ref_ORGANISME FOR [ElevageExample].ref.ORGANISME;", step[1]);
    Assert.StartsWith("CREATE VIEW auth.V_USERS", step[2]);
  }

  [Fact]
  public async Task Step3To4_RekeysTheMajicTables_SetsTheDatabases_AndCutsTheDeletionStatements()
  {
    var run = await FullRun.Value;
    var step = run.Transactions()[3];
    var texts = step.Select(e => e.Text).ToList();

    // The default user is ExampleSeeds.SystemUserId (3). The date literal is matched only as
    // digits, dashes, T, colons and dots, since it is the time of the run.
    Assert.Contains(texts, t => Regex.IsMatch(t, @"^ALTER TABLE majic.TABLES ADD UserCreation int NOT NULL DEFAULT 3, DtCreation datetime NOT NULL DEFAULT '[-0-9T:.]+', UserModification int NULL, DtModification datetime NULL;$"));
    // The guard and the ALTER form one entry, separated by a newline and two spaces.
    Assert.Contains("IF COL_LENGTH('majic.TABLES', 'BDLocale') IS NULL" + Environment.NewLine + "  ALTER TABLE majic.TABLES ADD BDLocale varchar(30) NOT NULL DEFAULT 'XXX';", texts);
    Assert.Contains("ALTER TABLE majic.TABLES ADD CONSTRAINT TABLES_fk FOREIGN KEY (ElementId) REFERENCES majic.ELEMENTS (Id) ON UPDATE NO ACTION ON DELETE CASCADE;", texts);
    // A column rename sends the full old name and the new name as parameters.
    Assert.Contains(step, e => e.Parameters.Values.SequenceEqual(["majic.PROGRAMMES.IdProg", "Id"]));
    Assert.Contains("UPDATE majic.ELEMENTS SET BDProcDebut='ArsoeIpg' WHERE Id=88;", texts);
    Assert.Contains("UPDATE majic.ELEMENTS SET BDProcFin='ArsoePerf' WHERE Id=96;", texts);
    Assert.Contains("UPDATE majic.TABLES SET BDLocale='ArsoeCpb' WHERE Id=103;", texts);
    // Each condition keeps what follows WHERE, with the final semicolon cut and quotes doubled for
    // the literal. The update for id 34 must come after the one for id 12, in seed order, and the
    // rename of SqlEffacement to CondEffacement must come after both.
    int cut = texts.IndexOf("UPDATE majic.TABLES SET SqlEffacement='Statut=''V'' AND Annee=2024' WHERE Id=34;");
    Assert.True(cut > texts.IndexOf("UPDATE majic.TABLES SET SqlEffacement='Departement=68' WHERE Id=12;"));
    Assert.True(step.FindIndex(e => e.Parameters.Values.SequenceEqual(["majic.TABLES.SqlEffacement", "CondEffacement"])) > cut);
  }

  [Theory]
  [InlineData(null, null)]
  [InlineData("delete from dbo.T where A=1;", "A=1")]
  [InlineData("DELETE FROM dbo.T WHERE A IN (SELECT A FROM dbo.U WHERE B=2);", "A IN (SELECT A FROM dbo.U WHERE B=2)")]
  [InlineData("TRUNCATE TABLE dbo.T;", "")]
  public async Task Step3To4_KeepsAllAfterTheFirstWhere_AndRenamesTheColumnEvenWithNoStatement(string? statement, string? condition)
  {
    // Replaces the deletion statements with no row or one row for id 6. The cases: no row sends no
    // update, lowercase keywords still work, a subquery's WHERE stays inside the condition, and a
    // statement with no WHERE gives an empty condition.
    var run = await UpgradeRun.StartAsync(seed: server => server.Seed(LordarenDatabases.InfraElevage, "SELECT IdTable, SqlEffacement",
      ExampleSeeds.Table(["IdTable", "SqlEffacement"], statement is null ? [] : [[6, statement]])));

    // The run must finish, and the column must be renamed even when no statement was seeded.
    Assert.Null(run.Error);
    Assert.Equal(condition is null ? [] : [$"UPDATE majic.TABLES SET SqlEffacement='{condition}' WHERE Id=6;"],
      run.Step(3).Where(t => t.StartsWith("UPDATE majic.TABLES SET SqlEffacement")));
    Assert.Contains(run.Transactions()[3], e => e.Parameters.Values.SequenceEqual(["majic.TABLES.SqlEffacement", "CondEffacement"]));
  }

  [Theory]
  [InlineData("Development", "jobs@scheduler.example", true, 1)]
  [InlineData("LordarenRecette", "jobs@office.example", false, 2)]
  [InlineData("Test", "jobs@scheduler.example", true, 1)]
  [InlineData("Production", "jobs@scheduler.example", false, 2)]
  public async Task Step4To5_InsertsTheTenSchedulesInItsTransaction_AsTheEnvironmentSays(string environment, string mail, bool active, int logLevel)
  {
    // The environment selects the settings. Development and Test give active schedules at level 1,
    // LordarenRecette and Production give inactive ones at level 2, and only LordarenRecette uses
    // the other mail address.
    var run = await UpgradeRun.StartAsync(["--environment", environment]);
    var step = run.Transactions()[4];

    var inserts = step.Where(e => e.Text.StartsWith("INSERT INTO process.JOB_SCHEDULES")).ToList();
    Assert.Equal(10, inserts.Count);
    // The inserts run inside the step's transaction: COMMIT ends it, and at least one more entry
    // sits between the last insert and COMMIT.
    Assert.Equal("COMMIT", step[^1].Text);
    Assert.True(step.IndexOf(inserts[^1]) < step.Count - 2);
    // UserCreation is the seeded 'system' id.
    Assert.All(inserts, e => Assert.Equal([active, logLevel, mail, mail, ExampleSeeds.SystemUserId],
      new[] { "Active", "LogLevel", "MailIfSuccess", "MailIfFailure", "UserCreation" }.Select(name => e.Parameters[name])));
    // Seven schedules of job type 111 with options P1 to P7 come first, then three without
    // options, of types 101, 101 and 102.
    Assert.Equal(["P1", "P2", "P3", "P4", "P5", "P6", "P7", null, null, null], inserts.Select(e => e.Parameters["Options"]));
    Assert.Equal([111, 111, 111, 111, 111, 111, 111, 101, 101, 102], inserts.Select(e => e.Parameters["JobTypeId"]));
    // The last schedule's Cron parts, in column order.
    Assert.Equal(["0", "0", "5", "*", "*", "SUN"],
      new[] { "CronSecond", "CronMinute", "CronHour", "CronDayOfMonth", "CronMonth", "CronDayOfWeek" }.Select(name => inserts[^1].Parameters[name]));
    Assert.Contains("ALTER TABLE process.JOB_SCHEDULES ADD CONSTRAINT JOB_SCHEDULES_fk FOREIGN KEY (JobTypeId) REFERENCES process.JOB_TYPES (Id) ON UPDATE CASCADE ON DELETE CASCADE;",
      step.Select(e => e.Text));
    Assert.Contains(step, e => e.Text.StartsWith("CREATE VIEW process.V_JOB_TYPES_INFO"));
    Assert.Contains("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES('JobScheduler', 'JSCHEDULER');", step.Select(e => e.Text));
  }

  [Fact]
  public async Task Step5To6_CreatesTheRolesAndTheThreeDatabaseUsers()
  {
    var run = await FullRun.Value;
    var step = run.Step(5);

    // Both roles come first, then five grants to each role, and the three users are added as
    // members.
    Assert.Equal(["CREATE ROLE r_ReadData", "CREATE ROLE r_ManageData"], step.Take(2));
    Assert.Equal(5, step.Count(t => t.EndsWith("TO r_ReadData")));
    Assert.Equal(5, step.Count(t => t.StartsWith("GRANT SELECT, INSERT, UPDATE, DELETE, EXECUTE") && t.EndsWith("TO r_ManageData")));
    Assert.Equal(["ALTER ROLE r_ManageData ADD MEMBER gestipg_v5;", "ALTER ROLE r_ReadData ADD MEMBER elevageAlsace;", "ALTER ROLE r_ReadData ADD MEMBER gdsAlsace;"],
      step.Where(t => t.StartsWith("ALTER ROLE")));
    Assert.Equal(3, step.Count(t => t.StartsWith("CREATE USER")));
  }

  [Fact]
  public async Task Steps6To7_7To8_10To11_12To13_FixClosingProceduresAndAddTheTester()
  {
    var run = await FullRun.Value;

    // Each of these steps is checked by its first statement only.
    Assert.Equal("UPDATE majic.TABLES SET ProcFin='remote.arsoe_sp_SPTBAF_BOV_ANRG' WHERE Id=34;", run.Step(6)[0]);
    Assert.Equal("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES ('Testeur app.', 'APP_TESTER');", run.Step(7)[0]);
    Assert.Equal("UPDATE majic.TABLES SET ProcFin='remote.arsoe_sp_SPTBAF_BOV_ANRG' WHERE Id=140", run.Step(10)[0]);
    Assert.Equal("UPDATE majic.TABLES SET ProcFin=NULL WHERE ProcFin='arsoe.sp_SPTBAF_VS_MVT';", run.Step(12)[0]);
  }

  [Fact]
  public async Task Steps8To9_11To12_13To14_BuildTheMajTables_ThenRecreateThemWithEntryPoint()
  {
    var run = await FullRun.Value;

    var create = run.Step(8);
    Assert.Equal("CREATE SCHEMA maj AUTHORIZATION dbo;", create[0]);
    Assert.Contains(create, t => t.StartsWith("CREATE TABLE maj.APPVERSIONS") && t.Contains("StoreBasePath"));
    Assert.Contains("ALTER TABLE maj.APPFILES ADD UserCreation int NOT NULL, DtCreation datetime NOT NULL, UserModification int NULL, DtModification datetime NULL;", create);
    Assert.Contains("ALTER TABLE maj.APPFILES ADD CONSTRAINT APPFILES_fk FOREIGN KEY (AppVersionId) REFERENCES maj.APPVERSIONS (Id) ON UPDATE NO ACTION ON DELETE CASCADE;", create);
    // Step 11 drops StoreBasePath and rebuilds the table in one entry joined by a newline.
    Assert.Contains("ALTER TABLE maj.APPVERSIONS DROP COLUMN IF EXISTS StoreBasePath;" + Environment.NewLine + "ALTER TABLE maj.APPVERSIONS REBUILD;", run.Step(11));
    var recreate = run.Step(13);
    // APPFILES is dropped first and recreated after APPVERSIONS because its foreign key references
    // APPVERSIONS, and SQL Server refuses to drop a table that a foreign key still references.
    Assert.Equal(["DROP TABLE IF EXISTS maj.APPFILES;", "DROP TABLE IF EXISTS maj.APPVERSIONS;"], recreate.Take(2));
    Assert.Contains(recreate, t => t.StartsWith("CREATE TABLE maj.APPVERSIONS") && t.Contains("EntryPoint varchar(100)"));
    Assert.True(recreate.FindIndex(t => t.StartsWith("CREATE TABLE maj.APPFILES")) > recreate.FindIndex(t => t.StartsWith("CREATE TABLE maj.APPVERSIONS")));
  }

  [Theory]
  [InlineData("update.account", "update.account")]
  [InlineData("o'brien", "o''brien")]
  public async Task Steps9To10_11To12_MakeTheUpdateAccountFromTheSettings_ThenRenewItsPassword(string login, string written)
  {
    // The command-line argument overrides SystemSettings:UpdateUserLogin; the second row checks
    // that an apostrophe is doubled in the written literal.
    var run = await UpgradeRun.StartAsync([$"--SystemSettings:UpdateUserLogin={login}"]);
    var helper = new LordarenPasswordHelper();

    Assert.Equal("INSERT INTO auth.APPLICATIONS (Nom, Code) VALUES ('Pipeline AzureDevOps', 'AZ_DEVOPS');", run.Step(9)[0]);
    // Captures the new user's GUID, its hash and its login; \3 requires the same login in the next
    // two columns as well.
    var insert = Regex.Match(run.Step(9)[1], @"VALUES \('([-0-9a-f]+)', 0, 'LP', '([^']+)', 1, '(.+)', '\3', '\3', 'CAIAE', 'CAIAE', 'system@example.test'\);$");
    Assert.True(insert.Success, run.Step(9)[1]);
    // The hash must be the one made with the GUID written in the same row.
    Assert.Equal(helper.HashPassword("example-update-password", Guid.Parse(insert.Groups[1].Value)), insert.Groups[2].Value);
    Assert.Equal(written, insert.Groups[3].Value);
    var renewal = Regex.Match(run.Step(11)[0], @"^UPDATE auth.USERS SET HashedPassword='([^']+)', UserGuid='([-0-9a-f]+)' WHERE Login='(.+)';$");
    Assert.Equal(helper.HashPassword("example-update-password", Guid.Parse(renewal.Groups[2].Value)), renewal.Groups[1].Value);
    // The renewal writes a new GUID, and its hash is checked against that new GUID.
    Assert.NotEqual(insert.Groups[1].Value, renewal.Groups[2].Value);
    Assert.Equal(written, renewal.Groups[3].Value);
  }
}
