using BelneDor.Services.Support;

namespace BelneDor.Tests.Support;

public sealed class SupportContractPolicyTests
{
    /// <summary>
    /// Two attachments pass, and a third fails with a stable error code.
    /// </summary>
    [Theory]
    [InlineData(2, null)]
    [InlineData(3, "support_attachment_count")]
    public void AttachmentCountStopsAtTwo(int count, string? code)
    {
        using var workspace = WorkspaceDirectory.Create();
        var attachments = Enumerable.Range(0, count).Select(index =>
        {
            var path = System.IO.Path.Combine(workspace.Root, $"log{index}.txt");
            File.WriteAllText(path, "line " + index);
            return SupportAttachmentSelection.FromPath(path);
        }).ToArray();

        // Record.Exception returns null when validation passes, which matches the null code for
        // two attachments.
        var error = Record.Exception(() => SupportContractPolicy.ValidateReply("Still broken", attachments));

        Assert.Equal(code, (error as SupportDraftException)?.Code);
    }

    [Fact]
    public void AttachmentSizeStopsAtFiveMebibytes()
    {
        using var workspace = WorkspaceDirectory.Create();
        var largest = System.IO.Path.Combine(workspace.Root, "largest.zip");
        var tooLarge = System.IO.Path.Combine(workspace.Root, "too-large.zip");
        // A file of exactly the maximum passes. One byte more is refused as soon as it is picked,
        // not at validation.
        File.WriteAllBytes(largest, new byte[SupportAttachmentSelection.MaximumBytes]);
        File.WriteAllBytes(tooLarge, new byte[SupportAttachmentSelection.MaximumBytes + 1]);

        SupportContractPolicy.ValidateReply("Still broken", [SupportAttachmentSelection.FromPath(largest)]);
        var error = Assert.Throws<SupportDraftException>(() => SupportAttachmentSelection.FromPath(tooLarge));

        Assert.Equal("support_attachment_size", error.Code);
    }

    [Fact]
    public void AttachmentChangedAfterPickingIsRefused()
    {
        using var workspace = WorkspaceDirectory.Create();
        var path = System.IO.Path.Combine(workspace.Root, "client.log");
        File.WriteAllText(path, "before");
        var picked = SupportAttachmentSelection.FromPath(path);
        // "before" and "after!" are both six bytes, so the change is caught even though the size
        // stays the same.
        File.WriteAllText(path, "after!");

        // Validation checks the picked file again and refuses it once its content differs.
        var error = Assert.Throws<SupportDraftException>(() => SupportContractPolicy.ValidateReply("Still broken", [picked]));

        Assert.Equal("support_attachment_changed", error.Code);
    }
}
