// Replacement for Lordaren.Core (not served by any registry): Lordaren.Core.Data.LordarenDatabases.
namespace Lordaren.Core.Data;

/// <summary>The database ids: the keys of DBStore and VersionDbDictionary.</summary>
public static class LordarenDatabases
{
  public const string InfraElevage = nameof(InfraElevage);
  public const string EdeOld = nameof(EdeOld);
  public const string InterServicesOld = nameof(InterServicesOld);
  public const string Elevage = nameof(Elevage);
  public const string ArsoeIpg = nameof(ArsoeIpg);
  public const string ArsoeIpg2 = nameof(ArsoeIpg2);
  public const string ArsoePerf = nameof(ArsoePerf);
  public const string ArsoeCpb = nameof(ArsoeCpb);
}
