/*
 * Builds form-encoded ticket bodies: Encode accepts 32 to 256 ASCII letters, digits, hyphens or
 * underscores and emits ticket=...; EncodeCommunity adds fixed launcher, theme and language
 * fields.
 */
namespace BelneDor.Services.Social;

public static class VoiceTicketFormEncoder
{
    public static byte[] EncodeCommunity(string ticket, string theme, string language)
    {
        if (theme is not ("light" or "dark") || language is not ("fa" or "en"))
            throw new InvalidOperationException("invalid_community_appearance");
        var ticketForm = Encode(ticket);
        try
        {
            return System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(ticketForm) +
                $"&launcher=1&theme={theme}&lang={language}");
        }
        finally
        {
            // The intermediate ticket bytes are zeroed in finally, even if building the combined
            // body throws.
            Array.Clear(ticketForm);
        }
    }

    public static byte[] Encode(string ticket)
    {
        if (ticket.Length is < 32 or > 256 || ticket.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
            throw new InvalidOperationException("invalid_voice_ticket");
        return System.Text.Encoding.UTF8.GetBytes("ticket=" + Uri.EscapeDataString(ticket));
    }
}
