using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OutlookProtection.Tests
{
    [Collection("Outlook")]
    public class MailJobTests
    {
        private readonly OutlookFixture outlook;
        public MailJobTests(OutlookFixture outlook) { this.outlook = outlook; }

        [Fact]
        public void StartupShowsTrialStatusAndTheTab()
        {
            Assert.Contains(outlook.StartupDialogs, d => d.StartsWith("Trial Status: Trial version: 11 days remaining"));
            Assert.True(outlook.Run(() => outlook.Window.TabVisible));
            Assert.Contains("btnToggleDatabase", outlook.Window.ControlIds);
        }

        [Fact]
        public void SelectingAMailWithLinksOpensTheUrlWindow()
        {
            var mail = outlook.Mail("Your order", "<p><a href=\"https://tracking.example/parcel\">Track</a></p>");
            outlook.Select(mail);
            var urls = outlook.Run(() => Dialogs.Controls(outlook.OpenForm("URL Verification")).OfType<ListBox>().First().Items.Cast<object>().Select(u => u.ToString()).ToList());
            Assert.Equal(new[] { "https://tracking.example/parcel" }, urls);
        }
    }
}
