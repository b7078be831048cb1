/*
 * Runs the InfraElevage upgrade through UpgradeRun and checks what it recorded: the statements of
 * each transaction, the versions written and the final version of each database. The tests change
 * one input at a time: a seeded starting version, a neighbour version given as a command-line
 * setting, a seeded query result, or a replacement repository. Each test then checks which step
 * stops the upgrade and which earlier steps stay committed.
 */
using GallaTor.Data;
using GallaTor.Domain.Authorization.StrongIds;

using Lordaren.Core.Data;
using Lordaren.InfraElevage.Process.Entities;
using Lordaren.InfraElevage.Process.Repositories;

using UpgradeInfraElevage;

namespace Lordaren.InfraElevage.Data.Tests;

/// <summary>
/// The upgrade itself: the steps in order, each in its own transaction, and what stops it.
/// </summary>
public class UpgradeTests
{
  [Fact]
  public async Task UpgradeFromZero_RunsEveryStepInItsOwnTransaction_AndEndsAtFourteen()
  {
    var run = await UpgradeRun.StartAsync();

    Assert.Null(run.Error);
    Assert.Equal(14, run.Versions[LordarenDatabases.InfraElevage]);
    var transactions = run.Transactions();
    Assert.Equal(14, transactions.Count);
    // Transaction n upgrades from version n to n+1. For from = 0, the second-to-last statement
    // writes version 1 and the last statement is COMMIT.
    for (int from = 0; from < 14; from++)
    {
      var steps = transactions[from];
      Assert.Equal("COMMIT", steps[^1].Text);
      Assert.Equal(from + 1, steps[^2].Parameters["version"]);
    }
  }

  [Fact]
  public async Task UpgradeFromALaterVersion_RunsOnlyTheLaterSteps()
  {
    // A stored DbVersion of 9 makes the run skip the first nine steps, so the first version
    // written is 10.
    var run = await UpgradeRun.StartAsync(seed: server =>
      server.Seed(LordarenDatabases.InfraElevage, "name = N'DbVersion'", ExampleSeeds.Table(["Version"], [9])));

    Assert.Null(run.Error);
    Assert.Equal([10, 11, 12, 13, 14], run.VersionsWritten());
    Assert.Equal(14, run.Versions[LordarenDatabases.InfraElevage]);
  }

  [Theory]
  [InlineData("--DbVersions:EdeOld=85", "Migrate0000To0001 needs EdeOld at version 84, found 85.", 0)]
  [InlineData("--DbVersions:EdeOld=none", "Migrate0000To0001 needs EdeOld at version 84, found no version.", 0)]
  [InlineData("--DbVersions:Elevage=12", "Migrate0002To0003 needs Elevage at version 13 or later, found 12.", 2)]
  public async Task ANeighbourAtTheWrongVersion_StopsTheUpgradeBeforeItsStep(string setting, string message, int committed)
  {
    // "none" cannot be passed as a setting. Instead, the EdeOld entry is removed from the
    // neighbour versions and no arguments are passed.
    bool missing = setting.EndsWith("none");
    var run = await UpgradeRun.StartAsync(missing ? null : [setting],
      neighbours: missing ? versions => versions.Remove(LordarenDatabases.EdeOld) : null);

    Assert.Equal(message, run.Error?.Message);
    // committed counts the steps that finished before the check failed. For Elevage=12 it is 2, so
    // only versions 1 and 2 are written and InfraElevage stays at 2.
    Assert.Equal(committed, run.Transactions().Count);
    Assert.Equal(Enumerable.Range(1, committed).Cast<object?>(), run.VersionsWritten());
    Assert.Equal(committed, run.Versions[LordarenDatabases.InfraElevage]);
  }

  [Theory]
  // The legacy IdTable is written into the UPDATE as it is: here it makes a statement the parser refuses.
  [InlineData("SELECT IdTable, SqlEffacement", new[] { "IdTable", "SqlEffacement" }, new object[] { "12)", "DELETE FROM dbo.T WHERE A=1;" },
    "Line 1: Incorrect syntax near ')'")]
  // A 'system' Id too large for the int the step reads fails while the step fills its queue.
  [InlineData("SELECT Id FROM auth.USERS WHERE Login='system'", new[] { "Id" }, new object[] { 3000000000L },
    "Value was either too large or too small for an Int32.")]
  public async Task AFailure_RollsItsStepBack_AndKeepsTheEarlierSteps(string read, string[] columns, object[] row, string message)
  {
    var run = await UpgradeRun.StartAsync(seed: server => server.Seed(LordarenDatabases.InfraElevage, read, ExampleSeeds.Table(columns, row)));

    // StartsWith lets the rolled-back message carry more text after the underlying error.
    Assert.StartsWith("Migrate0003To0004 on InfraElevage was rolled back: " + message, run.Error?.Message);
    // Index 3 is the fourth transaction, Migrate0003To0004, and it must end in ROLLBACK instead of
    // COMMIT.
    Assert.Equal("ROLLBACK", run.Transactions()[3][^1].Text);
    Assert.Equal([1, 2, 3], run.VersionsWritten());
    Assert.Equal(3, run.Versions[LordarenDatabases.InfraElevage]);
  }

  [Fact]
  public async Task AFailedInsertBeforeCommit_RollsItsStepBack()
  {
    var run = await UpgradeRun.StartAsync(services: provider => new WithRepository(provider, new RefusingRepository()));

    Assert.Equal("Migrate0004To0005 on InfraElevage was rolled back: its code before commit failed", run.Error?.Message);
    Assert.Equal("ROLLBACK", run.Transactions()[4][^1].Text);
    Assert.Equal(4, run.Versions[LordarenDatabases.InfraElevage]);
  }

  /// <summary>
  /// Wraps the real provider and overrides a single service.
  /// </summary>
  private sealed class WithRepository(IServiceProvider inner, IJobSchedulesRepository repository) : IServiceProvider
  {
    /// <summary>
    /// Only IJobSchedulesRepository is replaced; every other request goes to the inner provider.
    /// </summary>
    public object? GetService(Type serviceType) => serviceType == typeof(IJobSchedulesRepository) ? repository : inner.GetService(serviceType);
  }

  private sealed class RefusingRepository : IJobSchedulesRepository
  {
    /// <summary>
    /// Joining and detaching do nothing, so the run's transaction is left untouched.
    /// </summary>
    public void JoinExternalTransaction(DapperDBWorker db) { }
    public void DetachExternalTransaction() { }
    /// <summary>
    /// Returns false for every schedule. The test expects this to roll back Migrate0004To0005, so
    /// InfraElevage stays at 4.
    /// </summary>
    public Task<bool> InsertAsync(JobSchedule schedule, UserId userCreation) => Task.FromResult(false);
  }
}
