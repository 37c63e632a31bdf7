/*
 * Turns byte counts into short text for messages such as the disk-space refusal, and describes a
 * build of an app found on disk. Numbers are formatted with the invariant culture, so the decimal
 * mark does not change with the user's settings.
 */
using System.Text.Json.Serialization;

namespace BelveTo.Core;

/// <summary>How many bytes, as a person reads them: "40.9 MB", not "42901310".</summary>
public static class Words
{
    /// <summary>
    /// Steps are powers of 1024. 1610612736 gives "1.5 GB", and 209715200 gives "200 MB". From 10
    /// GB up, whole numbers are shown.
    /// </summary>
    public static string Bytes(long b) =>
        b switch
        {
            >= 1073741824 => (b / 1073741824.0).ToString(b >= 10L * 1024 * 1024 * 1024 ? "0" : "0.0",
                             System.Globalization.CultureInfo.InvariantCulture) + " GB",
            >= 1048576    => (b / 1048576.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " MB",
            >= 1024       => (b / 1024.0).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB",
            _             => b + " B"
        };
}

/// <summary>
/// A build of an app found on the computer: its program, its folder, its size and when it was built.
/// </summary>
public sealed class LocalBuild
{
    public string? Exe    { get; init; }
    public string? Folder { get; init; }
    public long    Size   { get; init; }
    public DateTime Built { get; init; }
}
