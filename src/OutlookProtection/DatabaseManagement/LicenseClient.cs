namespace OutlookProtection.DatabaseManagement
{
    public class LicenseClient
    {
        /// <summary>True only while this machine holds a valid licence.</summary>
        public bool IsAuthorizedUser()
        {
            return TrialManager.IsLicensed();
        }
    }
}
