namespace Sellevan.Licencing.Common;

/// <summary>
/// Masks a Licence Key for display in popups and logs so the full key is never
/// exposed in a visible surface.  A key that starts with a letters-only type
/// prefix (2 to 8 characters before the first dash) keeps that prefix and a
/// 4-character tail; other keys keep only the tail.  Keys whose body is shorter
/// than 12 chars keep only the prefix, or are fully hidden when there is none.
/// </summary>
public static class LicenceKeyMask
{
    /// <summary>
    /// Returned for null, empty or whitespace-only keys, so callers always get printable text.
    /// </summary>
    public const string None = "(none)";
    private const string Hidden = "...";
    private const int TailLength = 4;
    private const int MinLengthForTail = 12;
    private const int MaxPrefixLength = 8;

    /// <summary>
    /// Examples: "PRO-ABCDEFGHIJKL" gives "PRO-...-IJKL", "ABCDEFGHIJKLMN" gives "...KLMN",
    /// "PRO-ABC" gives "PRO-..." and "ABC" gives "...".
    /// </summary>
    public static string Mask(string? licenceKey)
    {
        if (string.IsNullOrWhiteSpace(licenceKey)) return None;
        // Trim first so surrounding spaces do not shift the dash position or end up in the tail.
        var key = licenceKey!.Trim();

        var type = TypePrefix(key);
        // Skips the prefix and its dash. "AB-" leaves an empty body, which falls into the
        // short-key branch.
        var body = type == null ? key : key.Substring(type.Length + 1);
        // A body of at least 12 characters shows only 4 of them, so most of the key stays hidden.
        if (body.Length < MinLengthForTail)
        {
            return type != null ? $"{type}-{Hidden}" : Hidden;
        }
        var tail = body.Substring(body.Length - TailLength);
        return type != null ? $"{type}-{Hidden}-{tail}" : $"{Hidden}{tail}";
    }

    private static string? TypePrefix(string key)
    {
        // Only the first dash counts. Later dashes stay in the body and may appear in the tail.
        var dash = key.IndexOf('-');
        // Dash index 2 to 8 means a prefix of 2 to 8 characters. A leading dash or a missing dash
        // (-1) gives no prefix.
        if (dash < 2 || dash > MaxPrefixLength) return null;
        for (var i = 0; i < dash; i++)
        {
            // Any digit or symbol before the dash means the whole key is treated as body.
            if (!char.IsLetter(key[i])) return null;
        }
        return key.Substring(0, dash);
    }
}
