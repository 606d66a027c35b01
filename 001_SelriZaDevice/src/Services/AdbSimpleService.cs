namespace SelriZa.Device.Services;

/// <summary>
/// Runs one adb command line and returns its output, with any error text after it.
/// </summary>
public class AdbSimpleService
{
    private readonly AdbCommandService _adbCommandService = new();

    public string Run(string arguments)
    {
        return _adbCommandService.ExecuteAdbCommand(arguments);
    }
}
