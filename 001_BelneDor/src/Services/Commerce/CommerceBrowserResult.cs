/*
 * Carries whether a payment page was opened, plus a short outcome code.
 */
namespace BelneDor.Services.Commerce;

public sealed record CommerceBrowserResult(bool Success, string Code);
