// Replacement for Lordaren.Core (not served by any registry): Lordaren.Core.Security.LordarenPasswordHelper.
using GallaTor.Security;

namespace Lordaren.Core.Security;

/// <summary>The company's password hashes: GallaTor's salted hash.</summary>
public class LordarenPasswordHelper : PasswordHelper
{ }
