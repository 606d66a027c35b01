/*
 * Writes each object as one JSON document per console line, so a reading process can parse the
 * output line by line. Stage, log and result records are anonymous objects tagged with a type
 * field.
 */
using System.Text.Json;

namespace SelriZa.SamsungFlashEngine;

internal static class EngineJsonLineWriter
{
    private static readonly JsonSerializerOptions CompactOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private static readonly JsonSerializerOptions IndentedOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public static void WriteObject<T>(T value, bool indented = false)
    {
        // Indented output spans several lines, so a reader that splits on line breaks would
        // receive it in pieces.
        Console.WriteLine(JsonSerializer.Serialize(value, indented ? IndentedOptions : CompactOptions));
    }

    public static void WriteStage(string stage, string message)
    {
        WriteObject(new { type = "stage", stage, message });
    }

    public static void WriteLog(string level, string message)
    {
        WriteObject(new { type = "log", level, message });
    }

    public static void WriteResult(bool success, string code, string message)
    {
        WriteObject(new { type = "result", success, code, message });
    }
}
