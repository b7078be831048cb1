using GallaTor.Data;
using GallaTor.Domain.Authorization.StrongIds;

using Lordaren.InfraElevage.Process.Entities;

namespace Lordaren.InfraElevage.Process.Repositories;

/// <summary>
/// Writes job schedules through the connection and transaction of a worker it has joined.
/// </summary>
public interface IJobSchedulesRepository
{
  void JoinExternalTransaction(DapperDBWorker db);

  void DetachExternalTransaction();

  /// <summary>
  /// Inserts the schedule, created by the user; true when one row went in.
  /// </summary>
  Task<bool> InsertAsync(JobSchedule schedule, UserId userCreation);
}
