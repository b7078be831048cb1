// Replacement for GallaTor (not served by any registry): GallaTor.Data.VersionDbDictionary.
namespace GallaTor.Data;

/// <summary>
/// The version of each database, by database id: filled by the host for the neighbours, and kept
/// by an upgrader for its own database.
/// </summary>
public class VersionDbDictionary : Dictionary<string, int>
{ }
