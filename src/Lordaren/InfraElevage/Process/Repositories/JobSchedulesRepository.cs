/*
 * Inserts schedule rows through a worker that the caller joins first. No connection or transaction
 * is opened here, so each insert commits or rolls back with the caller's transaction.
 */
using GallaTor.Data;
using GallaTor.Domain.Authorization.StrongIds;

using Lordaren.InfraElevage.Process.Entities;

namespace Lordaren.InfraElevage.Process.Repositories;

/// <summary>
/// Writes process.JOB_SCHEDULES through the joined worker, every value a parameter.
/// </summary>
public class JobSchedulesRepository: IJobSchedulesRepository
{
  /// <summary>
  /// Null until JoinExternalTransaction is called; InsertAsync then fails with a
  /// NullReferenceException.
  /// </summary>
  private DapperDBWorker? _db;

  public void JoinExternalTransaction(DapperDBWorker db) => _db = db;

  public void DetachExternalTransaction() => _db = null;

  public async Task<bool> InsertAsync(JobSchedule schedule, UserId userCreation)
  {
    // Strong ids and the LogLevel enum go as plain ints. DtCreation is the local time of the call,
    // not of the commit.
    int inserted = await _db!.ExecuteAsync("""
      INSERT INTO process.JOB_SCHEDULES (Active, JobTypeId, LogLevel, Options, MailIfSuccess, MailIfFailure, CronSecond, CronMinute,
                                         CronHour, CronDayOfMonth, CronMonth, CronDayOfWeek, Description, UserCreation, DtCreation)
      VALUES (@Active, @JobTypeId, @LogLevel, @Options, @MailIfSuccess, @MailIfFailure, @CronSecond, @CronMinute,
              @CronHour, @CronDayOfMonth, @CronMonth, @CronDayOfWeek, @Description, @UserCreation, @DtCreation);
      """,
      new
      {
        schedule.Active,
        JobTypeId = schedule.JobTypeId.Value,
        LogLevel = (int)schedule.LogLevel,
        schedule.Options,
        schedule.MailIfSuccess,
        schedule.MailIfFailure,
        schedule.CronSecond,
        schedule.CronMinute,
        schedule.CronHour,
        schedule.CronDayOfMonth,
        schedule.CronMonth,
        schedule.CronDayOfWeek,
        schedule.Description,
        UserCreation = userCreation.Value,
        DtCreation = DateTime.Now
      });
    // True only when the worker reports exactly one row.
    return inserted == 1;
  }
}
