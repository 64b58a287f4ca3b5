/*
 * Adds license data, its last check time and the customer's users to the customer summary, for
 * editing.
 */
namespace Torridor.Business.DTO.Users
{
    /// <summary>
    /// Customer information for editing
    /// </summary>
    public class CustomerDetailsDto : CustomerInfo
    {
        public string? LicenseData { get; set; }
        public DateTime? LicenseLastChecked { get; set; }
        public List<UserInfo> Users { get; set; } = new List<UserInfo>();
    }
}
