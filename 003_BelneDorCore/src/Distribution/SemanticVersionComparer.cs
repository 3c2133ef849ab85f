namespace BelneDor.Core.Distribution;

/// <summary>
/// Semantic Versioning 2.0.0 precedence for MAJOR.MINOR.PATCH with an optional pre-release part.
/// Build metadata ("+...") is not accepted, so two valid versions compare equal only when their
/// text is equal.
/// </summary>
public static class SemanticVersionComparer
{
    private const int MaximumLength = 64;

    public static bool IsValid(string? version)
    {
        if (string.IsNullOrEmpty(version) || version.Length > MaximumLength)
        {
            return false;
        }

        var dash = version.IndexOf('-');
        var core = (dash < 0 ? version : version[..dash]).Split('.');
        if (core.Length != 3 || !core.All(IsNumericIdentifier))
        {
            return false;
        }

        // Pre-release identifiers are non-empty runs of [0-9A-Za-z-]; numeric ones have no
        // leading zero.
        return dash < 0 || version[(dash + 1)..].Split('.').All(identifier =>
            identifier.Length > 0 &&
            identifier.All(character => char.IsAsciiLetterOrDigit(character) || character == '-') &&
            (!identifier.All(char.IsAsciiDigit) || IsNumericIdentifier(identifier)));
    }

    /// <summary>
    /// Returns a negative number, zero or a positive number as left sorts before, equal to or after
    /// right. Throws ArgumentException when either side is not valid.
    /// </summary>
    public static int Compare(string left, string right)
    {
        if (!IsValid(left)) throw new ArgumentException("The version is not a semantic version.", nameof(left));
        if (!IsValid(right)) throw new ArgumentException("The version is not a semantic version.", nameof(right));

        var leftParts = left.Split('-', 2);
        var rightParts = right.Split('-', 2);
        var leftCore = leftParts[0].Split('.');
        var rightCore = rightParts[0].Split('.');
        for (var index = 0; index < 3; index++)
        {
            var result = CompareNumeric(leftCore[index], rightCore[index]);
            if (result != 0) return result;
        }

        // A version without a pre-release part sorts after any version with one.
        if (leftParts.Length == 1 || rightParts.Length == 1)
        {
            return rightParts.Length.CompareTo(leftParts.Length);
        }

        var leftIds = leftParts[1].Split('.');
        var rightIds = rightParts[1].Split('.');
        for (var index = 0; index < Math.Min(leftIds.Length, rightIds.Length); index++)
        {
            var leftNumeric = leftIds[index].All(char.IsAsciiDigit);
            var rightNumeric = rightIds[index].All(char.IsAsciiDigit);
            var result = (leftNumeric, rightNumeric) switch
            {
                (true, true) => CompareNumeric(leftIds[index], rightIds[index]),
                // Numeric identifiers sort before alphanumeric ones.
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(leftIds[index], rightIds[index])
            };
            if (result != 0) return Math.Sign(result);
        }

        return leftIds.Length.CompareTo(rightIds.Length);
    }

    private static bool IsNumericIdentifier(string value) =>
        value.Length > 0 && value.All(char.IsAsciiDigit) && (value.Length == 1 || value[0] != '0');

    /// <summary>
    /// Digit strings without leading zeros compare by length first, so no number can overflow.
    /// </summary>
    private static int CompareNumeric(string left, string right) =>
        left.Length != right.Length
            ? left.Length.CompareTo(right.Length)
            : Math.Sign(string.CompareOrdinal(left, right));
}
