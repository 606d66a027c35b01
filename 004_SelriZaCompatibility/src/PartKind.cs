/*
 * Part types an entry can describe, stored as their integer values.
 */
namespace SelriZa.Compatibility;

public enum PartKind
{
    Glass = 0,
    Lcd = 1
}
