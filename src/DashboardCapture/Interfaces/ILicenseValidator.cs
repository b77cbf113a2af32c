/*
 * Declares the licence check: a file path in, a LicenseValidationResult out.
 */
using DashboardCapture.Models;

namespace DashboardCapture.Interfaces;

/// <summary>
/// Checks license.json.
/// </summary>
public interface ILicenseValidator
{
    LicenseValidationResult Validate(string licenseFilePath);
}
