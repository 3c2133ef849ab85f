/*
 * Masks secrets in tunnel configuration text. Each listed PEM block is replaced, from its BEGIN
 * marker through its END marker, by a fixed placeholder. Then the values of PrivateKey and
 * PresharedKey assignment lines are replaced. Null or empty input gives an empty string.
 */
namespace BelneDor.Core.Parsing;

public static class TunnelSecretRedactor
{
  private const string Redacted = "[REDACTED TUNNEL SECRET]";
  public static string Redact(string? value)
  {
    if (string.IsNullOrEmpty(value)) return string.Empty;
    string result = RedactPemBlock(value, "PRIVATE KEY");
    result = RedactPemBlock(result, "ENCRYPTED PRIVATE KEY");
    result = RedactPemBlock(result, "RSA PRIVATE KEY");
    result = RedactPemBlock(result, "EC PRIVATE KEY");
    result = RedactPemBlock(result, "CERTIFICATE");
    result = RedactPemBlock(result, "OpenVPN Static key V1");
    result = RedactAssignment(result, "PrivateKey");
    result = RedactAssignment(result, "PresharedKey");
    return result;
  }

  /// <summary>
  /// The markers include their dashes, so "PRIVATE KEY" does not match inside "RSA PRIVATE KEY". A
  /// missing END marker redacts everything from BEGIN to the end of the text. Searching resumes
  /// after the inserted placeholder.
  /// </summary>
  private static string RedactPemBlock(string text, string label)
  {
    var begin = "-----BEGIN " + label + "-----"; var end = "-----END " + label + "-----";
    int start = text.IndexOf(begin, StringComparison.Ordinal);
    while (start >= 0)
    {
      int terminator = text.IndexOf(end, start + begin.Length, StringComparison.Ordinal);
      if (terminator < 0) return text[..start] + Redacted;
      terminator += end.Length;
      text = text[..start] + Redacted + text[terminator..];
      start = text.IndexOf(begin, start + Redacted.Length, StringComparison.Ordinal);
    }
    return text;
  }

  private static string RedactAssignment(string text, string key)
  {
    // Lines are split on any line ending and rejoined with Environment.NewLine, so line endings
    // can change even when nothing matches. A matching line keeps its text up to '=': "PrivateKey
    // = abc" becomes "PrivateKey = [REDACTED TUNNEL SECRET]".
    var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    for (int index = 0; index < lines.Length; index++)
    {
      int separator = lines[index].IndexOf('=');
      if (separator > 0 && string.Equals(lines[index][..separator].Trim(), key, StringComparison.OrdinalIgnoreCase))
        lines[index] = lines[index][..(separator + 1)] + " " + Redacted;
    }
    return string.Join(Environment.NewLine, lines);
  }
}
