// Replacement for GallaTor (not served by any registry): GallaTor.Data.ForeignKeyAction.
namespace GallaTor.Data;

/// <summary>What a foreign key does ON UPDATE or ON DELETE of the row it references.</summary>
public enum ForeignKeyAction
{
  NoAction,
  Cascade
}
