/*
 * Holds a license's active flag, plan, message and optional expiry.
 */
namespace PelmeFen.Services;
public record LicenseStatus(bool Active, string Plan, string Message,
    DateTimeOffset? Expires);
