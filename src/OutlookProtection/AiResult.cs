/*
 * Holds one risk-check outcome: a label, a numeric score, details and a browser-error flag.
 */
namespace OutlookProtection
{
    public class AiResult
    {
        public string RiskLabel { get; set; } = "NotChecked";
        public int RiskScore { get; set; } = 0;
        public string Details { get; set; } = string.Empty;
        public bool BrowserError { get; set; } = false;
    }
}
