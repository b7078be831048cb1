// Replacement for Lordaren.Core (not served by any registry): Lordaren.Core.Security.SystemSettings.
namespace Lordaren.Core.Security;

/// <summary>System accounts' settings, bound by the host from its section "SystemSettings".</summary>
public class SystemSettings
{
  public string AdGenericPassword { get; set; } = "";
  public string UpdateUserLogin { get; set; } = "";
  public string UpdateUserPassword { get; set; } = "";
  public string SysUserCourriel { get; set; } = "";
}
