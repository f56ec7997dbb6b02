/*
 * Entity for one row of the credential table as mapped by DashboardDbContext; nullable warnings
 * are off here, so every string property may hold null without compiler checks.
 */
#nullable disable

namespace DashboardService.Data;

public class Credential
{
    public int CredentialID { get; set; }

    public string DatacenterCode { get; set; }

    public string RefreshToken { get; set; }

    public string AccessToken { get; set; }

    /// <summary>
    /// Stored without a time zone, so Kind is not kept across a save and reload.
    /// </summary>
    public DateTime? TokenExpiresAt { get; set; }

    public int? UserID { get; set; }

    public string Username { get; set; }

    public long? PersonID { get; set; }

    public int? MailNodeID { get; set; }

    public string EncryptedSecret { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
