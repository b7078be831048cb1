using Lordaren.Core.Data;

using GallaTor.Data;
using GallaTor.Data.SqlServer;

namespace Lordaren.InfraElevage.Data;

/// <summary>
/// Upgrader for the InfraElevage database.
/// </summary>
public class InfraElevageDataUpgrader: BaseSqlServerDapperUpgrader<SqlServerDapperWorker, BaseSqlServerDapperUpdater>
{
  public InfraElevageDataUpgrader(VersionDbDictionary dbDic, IServiceProvider serviceProvider): base(LordarenDatabases.InfraElevage, serviceProvider, 300, dbDic)
  { }

  public override System.Reflection.Assembly DefineRunningAssembly()
  {
    // Returns the assembly of this upgrader; the steps Migrate0000To0001 onwards, in the
    // Migrations namespace, are declared in that same assembly.
    return typeof(InfraElevageDataUpgrader).Assembly;
  }
}
