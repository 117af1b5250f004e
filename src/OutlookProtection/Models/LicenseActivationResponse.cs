/*
 * Carries the status and message strings of a license activation response.
 */
namespace OutlookProtection.Models
{
    public class LicenseActivationResponse
    {
        public string status { get; set; }
        public string message { get; set; }
    }
}
