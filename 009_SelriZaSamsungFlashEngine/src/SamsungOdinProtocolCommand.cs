/*
 * Describes one protocol command by write stage, name and slot, flagging whether it writes and
 * whether this build allows it.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinProtocolCommand
{
    public SamsungOdinWriteStage Stage { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Slot { get; init; } = string.Empty;

    public bool IsWriteCommand { get; init; }

    public bool IsAllowedInCurrentBuild { get; init; }
}
