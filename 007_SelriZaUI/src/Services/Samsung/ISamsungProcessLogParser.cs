using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

public interface ISamsungProcessLogParser
{
    SamsungFlashProgressEvent ParseLine(string line, bool isStdErr);
}
