/*
 * Holds the engine name and version, joined with a space into one version text.
 */
namespace SelriZa.SamsungFlashEngine;

internal static class EngineInfo
{
    public const string EngineName = "EVVARA Samsung Flash Engine";
    public const string Version = "0.1.0-preview";
    public const string VersionText = EngineName + " " + Version;
}
