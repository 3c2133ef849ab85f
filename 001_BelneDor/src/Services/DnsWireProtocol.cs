using System.Buffers.Binary;

namespace BelneDor.Services;

/// <summary>
/// Controlled benchmark query names: lower-case LDH labels, no trailing dot, at most 253 characters.
/// </summary>
public static class DnsQueryName
{
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var normalized = name.Trim().TrimEnd('.').ToLowerInvariant();
        var labels = normalized.Split('.');
        if (normalized.Length is < 1 or > 253 || labels.Any(label =>
                label.Length is < 1 or > 63 ||
                label[0] == '-' || label[^1] == '-' ||
                label.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-')))
        {
            throw new ArgumentException("DNS query name is invalid.", nameof(name));
        }

        return normalized;
    }
}

/// <summary>
/// Builds A queries and checks the replies that the benchmark receives over UDP or TCP.
/// </summary>
public static class DnsWireProtocol
{
    private const int HeaderLength = 12;
    private const ushort TypeA = 1;
    private const ushort ClassIn = 1;

    /// <summary>
    /// One question, recursion desired, no other sections.
    /// </summary>
    public static byte[] BuildAQuery(string queryName, ushort transactionId)
    {
        var labels = DnsQueryName.Normalize(queryName).Split('.');
        var query = new byte[HeaderLength + labels.Sum(label => label.Length + 1) + 1 + 4];
        BinaryPrimitives.WriteUInt16BigEndian(query, transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(2), 0x0100);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(4), 1);
        var offset = HeaderLength;
        foreach (var label in labels)
        {
            query[offset++] = (byte)label.Length;
            foreach (var character in label)
            {
                query[offset++] = (byte)character;
            }
        }

        query[offset++] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(offset), TypeA);
        BinaryPrimitives.WriteUInt16BigEndian(query.AsSpan(offset + 2), ClassIn);
        return query;
    }

    /// <summary>
    /// A reply succeeds when it answers this query (same id, one matching A/IN question, not
    /// truncated) with NOERROR or NXDOMAIN. Other response codes are server failures.
    /// </summary>
    public static bool TryValidateAResponse(
        byte[] response,
        ushort transactionId,
        string queryName,
        DnsTransport transport,
        out int? responseCode,
        out DnsProbeFailure failure)
    {
        responseCode = null;
        failure = DnsProbeFailure.InvalidResponse;
        if (response.Length < HeaderLength ||
            BinaryPrimitives.ReadUInt16BigEndian(response) != transactionId)
        {
            return false;
        }

        var flags = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(2));
        var isResponse = (flags & 0x8000) != 0;
        var opcode = (flags >> 11) & 0xF;
        // A truncated reply holds no usable answer on either transport.
        var truncated = (flags & 0x0200) != 0;
        if (!isResponse || opcode != 0 || truncated ||
            BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(4)) != 1 ||
            !TryReadQuestion(response, out var name, out var type, out var @class) ||
            !string.Equals(name, DnsQueryName.Normalize(queryName), StringComparison.OrdinalIgnoreCase) ||
            type != TypeA || @class != ClassIn)
        {
            return false;
        }

        responseCode = flags & 0xF;
        if (responseCode is not (0 or 3))
        {
            failure = DnsProbeFailure.ServerFailure;
            return false;
        }

        failure = DnsProbeFailure.None;
        return true;
    }

    /// <summary>
    /// The question name is read as plain labels; a compression pointer there is not expected.
    /// </summary>
    private static bool TryReadQuestion(byte[] message, out string name, out ushort type, out ushort @class)
    {
        name = string.Empty;
        type = 0;
        @class = 0;
        var labels = new List<string>();
        var offset = HeaderLength;
        while (true)
        {
            if (offset >= message.Length)
            {
                return false;
            }

            var length = message[offset++];
            if (length == 0)
            {
                break;
            }

            if (length > 63 || offset + length > message.Length)
            {
                return false;
            }

            labels.Add(System.Text.Encoding.ASCII.GetString(message, offset, length));
            offset += length;
        }

        if (offset + 4 > message.Length)
        {
            return false;
        }

        name = string.Join('.', labels);
        type = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset));
        @class = BinaryPrimitives.ReadUInt16BigEndian(message.AsSpan(offset + 2));
        return true;
    }
}
