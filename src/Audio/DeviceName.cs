using System.Text.RegularExpressions;

namespace SpeakerSync.Audio;

/// <summary>
/// Windows joins a driver's name for a device with the name the hardware reports for it, and
/// then appends " #" and a count whenever that name already exists. This splits such a name
/// into the device's part and the driver's.
/// </summary>
public static partial class DeviceName
{
    /// <summary>The kinds of device Windows gives a name to ahead of the device's own.</summary>
    static readonly string[] Kinds =
        ["Speakers","Headphones","Headset","Headset Earphone","Speakers/Headphones","Digital Audio","Line Out", "Earphones"];

    /// <summary>Splits a name into the driver's part and the device's own, and removes any index the driver has been given.</summary>
    public static (string Device, string Driver) Split(string name)
    {
        // The shortest text before " (" is first, and inner runs to the last ")" ahead of an
        // optional " #n".
        Match match = Shape().Match(name);
        // A name without parentheses is all device, with no driver.
        if(!match.Success)
            return (name, "");
        string first = match.Groups["first"].Value, inner = match.Groups["inner"].Value, number = match.Groups["number"].Value;
        // "Speakers (USB Audio) #2" gives the device "USB Audio #2" and the driver "Speakers".
        // With any other first part, the order is reversed and a leading "2- " is taken off the
        // driver.
        return Kinds.Contains(first, StringComparer.OrdinalIgnoreCase)
            ? (inner + number, first)
            : (first + number, DriverIndex().Replace(inner, ""));
    }
    /// <summary>
    /// The glyph that tells the kind of device a listing is showing.
    /// </summary>
    static readonly string SpeakerGlyph = '\uE7F5'.ToString(), MonitorGlyph = '\uE7F4'.ToString();

    public static string Glyph(bool spare) => spare ? MonitorGlyph : SpeakerGlyph;

    [GeneratedRegex(@"^(?<first>.+?) \((?<inner>.+)\)(?<number> #\d+)?$")]
    private static partial Regex Shape();
    [GeneratedRegex(@"^\d+- ")]
    private static partial Regex DriverIndex();
}
