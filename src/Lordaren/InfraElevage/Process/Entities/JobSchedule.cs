/*
 * Holds one schedule row as an immutable object. The private init setters leave Create as the only
 * way to set values, and Create copies its arguments one to one without any checks.
 */
using Lordaren.InfraElevage.Process.StrongIds;

using Microsoft.Extensions.Logging;

namespace Lordaren.InfraElevage.Process.Entities;

/// <summary>
/// A schedule of a job type (process.JOB_SCHEDULES): when, in Cron parts, and how its jobs run.
/// </summary>
public class JobSchedule
{
  public bool Active { get; private init; }
  public JobTypeId JobTypeId { get; private init; }
  /// <summary>
  /// Kept as the enum; the repository writes its integer value, so Debug is stored as 1 and
  /// Information as 2.
  /// </summary>
  public LogLevel LogLevel { get; private init; }
  public string? Options { get; private init; }
  public string? MailIfSuccess { get; private init; }
  public string? MailIfFailure { get; private init; }
  /// <summary>
  /// The six Cron parts are plain text, for example "0", "0", "5", "*", "*", "SUN"; nothing here
  /// parses or validates them.
  /// </summary>
  public string CronSecond { get; private init; } = "";
  public string CronMinute { get; private init; } = "";
  public string CronHour { get; private init; } = "";
  public string CronDayOfMonth { get; private init; } = "";
  public string CronMonth { get; private init; } = "";
  public string CronDayOfWeek { get; private init; } = "";
  public string? Description { get; private init; }

  public static JobSchedule Create(bool active, JobTypeId jobTypeId, LogLevel logLevel, string? options, string? mailIfSuccess,
    string? mailIfFailure, string cronSecond, string cronMinute, string cronHour, string cronDayOfMonth, string cronMonth,
    string cronDayOfWeek, string? description) => new()
  {
    Active = active,
    JobTypeId = jobTypeId,
    LogLevel = logLevel,
    Options = options,
    MailIfSuccess = mailIfSuccess,
    MailIfFailure = mailIfFailure,
    CronSecond = cronSecond,
    CronMinute = cronMinute,
    CronHour = cronHour,
    CronDayOfMonth = cronDayOfMonth,
    CronMonth = cronMonth,
    CronDayOfWeek = cronDayOfWeek,
    Description = description
  };
}
