namespace Lordaren.InfraElevage.Process.StrongIds;

/// <summary>
/// The id of a job type (process.JOB_TYPES.Id).
/// </summary>
public readonly record struct JobTypeId(int Value);
