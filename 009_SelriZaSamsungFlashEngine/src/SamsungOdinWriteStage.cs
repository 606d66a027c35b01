/*
 * Names the write pipeline stages, with a prepare and a write stage per partition slot, ending in
 * pass or fail.
 */
namespace SelriZa.SamsungFlashEngine;

internal enum SamsungOdinWriteStage
{
    SessionStart,
    Handshake,
    PrepareBl,
    WriteBl,
    PrepareAp,
    WriteAp,
    PrepareCp,
    WriteCp,
    PrepareCsc,
    WriteCsc,
    Finish,
    Reboot,
    Pass,
    Fail
}
