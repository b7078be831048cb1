// Replacement for GallaTor (not served by any registry): GallaTor.Data.DbVersionRequirement.
namespace GallaTor.Data;

/// <summary>How a neighbour database's version must compare with the version a step asks for.</summary>
public enum DbVersionRequirement
{
  Minimum,
  Exact
}
