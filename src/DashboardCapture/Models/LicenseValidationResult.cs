namespace DashboardCapture.Models;

/// <summary>
/// Outcome of a licence check.
/// </summary>
public class LicenseValidationResult
{
    public bool IsValid { get; init; }
    public string Message { get; init; } = string.Empty;
    public License? License { get; init; }
}
