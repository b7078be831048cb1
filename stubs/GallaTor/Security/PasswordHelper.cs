// Replacement for GallaTor (not served by any registry): GallaTor.Security.PasswordHelper.
using System.Security.Cryptography;

namespace GallaTor.Security;

/// <summary>Salted password hashes: PBKDF2 with SHA-256, the Guid's bytes as salt, in Base64.</summary>
public class PasswordHelper
{
  private const int Iterations = 100_000;
  private const int HashSize = 32;

  public string HashPassword(string password, Guid salt) =>
    Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt.ToByteArray(), Iterations, HashAlgorithmName.SHA256, HashSize));
}
