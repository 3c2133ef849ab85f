/*
 * Validates a support ticket draft or reply before it is sent, and maps department and priority
 * enums to their lowercase wire strings. Invalid input throws SupportDraftException carrying a
 * code string. Attachment checks rebuild each selection from its path and compare it with what the
 * user picked. This catches a file that changed or a list that was altered between picking and
 * sending.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace BelneDor.Services.Support;

internal static class SupportContractPolicy
{
    public static void ValidateDraft(string subject, string body, IReadOnlyList<SupportAttachmentSelection> attachments)
    {
        // Length is measured after trimming, but control characters are rejected anywhere in the
        // raw subject. So "  ab  " fails with a trimmed length of 2, and "abc\n" fails on the
        // newline.
        if (string.IsNullOrWhiteSpace(subject) || subject.Trim().Length is < 3 or > 200 || subject.Any(char.IsControl))
            throw new SupportDraftException("support_subject_invalid");
        ValidateBody(body);
        ValidateAttachments(attachments);
    }

    public static void ValidateReply(string body, IReadOnlyList<SupportAttachmentSelection> attachments)
    {
        ValidateBody(body);
        ValidateAttachments(attachments);
    }

    /// <summary>
    /// Enum values outside the three named cases, such as a cast integer, throw with a code instead
    /// of sending an unknown department.
    /// </summary>
    public static string Department(SupportDepartment department) => department switch
    {
        SupportDepartment.Technical => "technical",
        SupportDepartment.Sales => "sales",
        SupportDepartment.Finance => "finance",
        _ => throw new SupportDraftException("support_department_invalid")
    };

    public static string Priority(SupportPriority priority) => priority switch
    {
        SupportPriority.Low => "low",
        SupportPriority.Normal => "normal",
        SupportPriority.High => "high",
        _ => throw new SupportDraftException("support_priority_invalid")
    };

    private static void ValidateBody(string body)
    {
        // The trimmed body must be 2 to 5,000 characters. Line breaks and tabs are allowed, but
        // any other control character rejects the whole body.
        if (string.IsNullOrWhiteSpace(body) || body.Trim().Length is < 2 or > 5_000 ||
            body.Any(static character => char.IsControl(character) && character is not ('\r' or '\n' or '\t')))
            throw new SupportDraftException("support_body_invalid");
    }

    private static void ValidateAttachments(IReadOnlyList<SupportAttachmentSelection> attachments)
    {
        ArgumentNullException.ThrowIfNull(attachments);
        // At most two attachments are allowed, matching the limit the file dialog enforces.
        if (attachments.Count > 2) throw new SupportDraftException("support_attachment_count");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var selection in attachments)
        {
            var current = SupportAttachmentSelection.FromPath(selection.Path);
            // Paths are de-duplicated without regard to case, so the same file listed twice fails.
            // Size, file name, content type and the SHA-256 text must all equal the fresh reading.
            // FixedTimeEquals also returns false when the two hash strings differ in length.
            if (!paths.Add(current.Path) || current.SizeBytes != selection.SizeBytes ||
                !string.Equals(current.FileName, selection.FileName, StringComparison.Ordinal) ||
                !string.Equals(current.ContentType, selection.ContentType, StringComparison.OrdinalIgnoreCase) ||
                !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(current.Sha256), Encoding.ASCII.GetBytes(selection.Sha256)))
                throw new SupportDraftException("support_attachment_changed");
        }
    }
}
