/*
 * Parser contract: callers check CanParse with a file extension, then pass the file name and raw
 * panic text to Parse.
 */
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Interfaces
{
    public interface IApplePanicParser
    {
        bool CanParse(string fileExtension);
        ApplePanicParseResult Parse(string fileName, string rawText);
    }
}
