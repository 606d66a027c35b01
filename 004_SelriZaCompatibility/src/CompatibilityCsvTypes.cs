/*
 * Immutable record types that hold an imported table's headers and rows, the definitions of its
 * import fields, and an import preview.
 */
using System.Collections.Generic;

namespace SelriZa.Compatibility;

/// <summary>
/// Record equality compares Headers and Rows by reference, not by their contents.
/// </summary>
public sealed record ImportTable(string Name, string[] Headers, IReadOnlyList<string[]> Rows);

public sealed record ImportField(string Key, string Label, string Aliases, bool Required);

public sealed record ImportPreview(IReadOnlyList<CompatibilityEntry> Entries, IReadOnlyList<string> Errors, int Added, int Updated, int Unchanged, long BaseRevision);
