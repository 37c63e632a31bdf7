/*
 * Reads and writes the JSON files the PC keeps: camelCase, indented. Read answers null for a file
 * that is missing or can't be read. ReadByHand is for files people write themselves (hub.json,
 * app.json): it allows comments, trailing commas and any case in names, and reports a fault as a
 * FormatException that names the file. Write and WriteBytes create the folder and replace the file
 * whole, through a temporary file beside it, so a reader never meets half a file.
 */
using System.Text.Json;

namespace BelveTo.Core;

public static class Json
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private static readonly JsonSerializerOptions ByHand = new(Options)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    public static T? Read<T>(string path) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        { return null; }
    }

    public static T ReadByHand<T>(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), ByHand)
                ?? throw new FormatException($"{path} holds nothing but null.");
        }
        catch (JsonException e) { throw new FormatException($"{path} can't be read: {e.Message}", e); }
    }

    public static void Write<T>(string path, T value) => WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));

    public static void WriteBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A name of its own, so two writers of the same file never share a temporary one.
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }
}
