/*
 * Tests of the add-in's ribbon. They click its controls through the OutlookStandIn window and
 * check the dialogs raised, the values saved under the RibbonSettings registry key, and the effect
 * on scanning or on the ribbon XML. Settings that would change later tests are set back in finally
 * blocks, because the Outlook collection shares one fixture and one registry. Some tests load a
 * new Ribbon to show that a value is read back from storage.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using OutlookProtection.DatabaseManagement;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookProtection.Tests
{
    [Collection("Outlook")]
    public class RibbonJobTests
    {
        private const string SettingsKey = @"Software\ALVOVIO\OutlookProtection\RibbonSettings";
        private readonly OutlookFixture outlook;
        public RibbonJobTests(OutlookFixture outlook) { this.outlook = outlook; }

        /// <summary>
        /// Gives null when the key or the value does not exist.
        /// </summary>
        private static string Setting(string name) => Registry.CurrentUser.OpenSubKey(SettingsKey)?.GetValue(name)?.ToString();

        /// <summary>
        /// pressed is null for a button and the new state for a check box or toggle; dialogs get
        /// null as their answer unless one is given.
        /// </summary>
        private System.Collections.Generic.List<string> Click(string id, bool? pressed, Func<Form, string> answer = null) =>
            outlook.Run(() => Dialogs.Answer(() => outlook.Window.ClickControl(id, pressed), answer ?? (f => null)));

        /// <summary>Dates the trial's install marker, as if the add-in had been installed then.</summary>
        internal static void DateTrial(DateTime installed)
        {
            // DeleteValue with false does nothing when InstallDate is absent. The marker is
            // written in the round-trip format "O", and its folder must already exist, or
            // WriteAllText throws.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\ALVOVIO\OutlookProtection")) key.DeleteValue("InstallDate", false);
            string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOVIO", "op.marker");
            File.WriteAllText(marker, installed.ToString("O"));
        }

        [Fact]
        public void DisablingScanningIsSavedReadBackAndStopsTheScan()
        {
            try
            {
                Assert.Contains("Outlook Security: Script has been disabled.", Click("chkDisable", true));
                // Disabling must also leave chkEnable unpressed.
                Assert.Equal(new[] { false, true }, outlook.Run(() => new[] { outlook.Window.IsPressed("chkEnable"), outlook.Window.IsPressed("chkDisable") }));
                Assert.Equal("0", Setting("IsScriptEnabled"));

                // A new Ribbon loaded from scratch must read the saved 0 back, so the setting is
                // kept in the registry and not only in the running ribbon.
                var fresh = outlook.Run(() => { var ribbon = new Ribbon(); OutlookFixture.Call(ribbon, "Ribbon_Load", (object)null); return ribbon.IsScriptEnabled(); });
                Assert.False(fresh);
                outlook.Select(outlook.Mail("Links", "<a href=\"https://off.example/x\">x</a>"));
                Assert.Null(outlook.Run(() => outlook.OpenForm("URL Verification")));
            }
            finally
            {
                // Reloads the fixture's own ribbon with its existing ribbonUI and turns scanning
                // back on even when an assert above failed, so later tests scan as usual.
                outlook.Run(() => OutlookFixture.Call(outlook.Ribbon, "Ribbon_Load", OutlookFixture.Field(outlook.Ribbon, "ribbonUI")));
                Assert.Contains("Outlook Security: Script has been enabled.", Click("chkEnable", true));
            }
            Assert.Equal("1", Setting("IsScriptEnabled"));
        }

        [Fact]
        public void AnExpiredTrialRefusesTheFeatures()
        {
            try
            {
                // 246 hours back is 10 days and 6 hours, which the add-in must treat as expired;
                // the finally dates the trial to now again.
                DateTrial(DateTime.UtcNow.AddHours(-246));
                Assert.Contains("Trial Expired: Trial period has expired.\nPlease purchase and activate a license to use this feature.", Click("chkDisable", true));
                Assert.Contains(Click("btnManageExclusions", null), d => d.StartsWith("Trial Expired:"));
                Assert.True(outlook.Run(() => outlook.Window.IsPressed("chkEnable")));
                Assert.Equal("Expired", TrialManager.GetRemainingTrialTime());
            }
            finally
            {
                DateTrial(DateTime.UtcNow);
            }
        }

        [Fact]
        public void ScanLargeAttachmentsTogglesAndIsSaved()
        {
            Click("chkScanLargeAttachments", false);
            Assert.Equal("0", Setting("IsScanLargeAttachmentsEnabled"));
            Assert.False(outlook.Run(() => { var ribbon = new Ribbon(); OutlookFixture.Call(ribbon, "Ribbon_Load", (object)null); return ribbon.IsScanLargeAttachmentsEnabled(); }));
            outlook.Run(() => OutlookFixture.Call(outlook.Ribbon, "Ribbon_Load", OutlookFixture.Field(outlook.Ribbon, "ribbonUI")));
            // The ribbon's state is reloaded first. Then a 3 * 1024 * 1024 = 3,145,728-byte
            // executable in a ZIP, above the 2,097,152-byte limit, must raise no alert with the
            // option off and the critical alert with it on.
            Assert.Empty(outlook.Select(LargeArchiveMail()));
            Click("chkScanLargeAttachments", true);
            Assert.Equal("1", Setting("IsScanLargeAttachmentsEnabled"));
            Assert.Contains(outlook.Select(LargeArchiveMail()), d => d.StartsWith("BralevoProtections: CRITICAL SECURITY ALERT"));
        }

        private Outlook.MailItem LargeArchiveMail()
        {
            var buffer = new MemoryStream();
            // The archive is disposed before buffer.ToArray() because disposing writes the ZIP's
            // closing directory; MemoryStream.ToArray still works after the stream is closed.
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            using (var entry = zip.CreateEntry("setup.exe").Open())
            {
                var content = new byte[3 * 1024 * 1024];
                // Seed 1 gives the same bytes on every run, and random bytes hardly compress, so
                // the attachment is also about 3 MB.
                new Random(1).NextBytes(content);
                entry.Write(content, 0, content.Length);
            }
            var mail = outlook.Mail("Installer");
            mail.Attachments.Add("setup.zip", buffer.ToArray());
            return mail;
        }

        [Fact]
        public void ExclusionsAreEditedSavedAndHideTheirLinks()
        {
            Click("btnManageExclusions", null, form =>
            {
                // Only the exclusions window is driven; any other dialog is answered with an empty
                // string.
                if (!(form is ExclusionsForm)) return "";
                var list = Dialogs.Controls(form).OfType<ListBox>().First();
                // The blank domain must not be kept, so after the adds the list reads
                // hidden.example, old.example, gone.example. Index 1 (old.example) is then edited
                // to kept.example and index 2 (gone.example) deleted, leaving
                // hidden.example,kept.example to be saved.
                foreach (var domain in new[] { " ", "hidden.example", "old.example", "gone.example" })
                    Dialogs.Answer(() => Dialogs.Press(form, "Add"), f => domain + "|OK");
                list.SelectedIndex = 1;
                Dialogs.Answer(() => Dialogs.Press(form, "Edit"), f => "kept.example|OK");
                list.SelectedIndex = 2;
                Dialogs.Press(form, "Delete");
                Dialogs.Press(form, "Save");
                return "";
            });
            Assert.Equal("hidden.example,kept.example", Setting("ExcludedDomains"));

            var mail = outlook.Mail("Mixed", "<a href=\"https://www.hidden.example/a\">a</a> <a href=\"https://shown.example/b\">b</a>");
            outlook.Select(mail);
            Assert.Equal(new[] { "https://shown.example/b" }, outlook.Run(() =>
                Dialogs.Controls(outlook.OpenForm("URL Verification")).OfType<ListBox>().First().Items.Cast<object>().Select(u => u.ToString()).ToArray()));
        }

        [Fact]
        public void ActivationIgnoresAnEmptyKeyAndRefusesAKeyOfTheWrongForm()
        {
            var empty = Click("btnActivateLicense", null, f => "|OK");
            Assert.StartsWith("Activate License: Enter activation key", Assert.Single(empty));
            // Only the activation prompt gets the key; refusing it leaves the add-in unlicensed.
            var wrong = Click("btnActivateLicense", null, f => f.Text == "Activate License" ? "OP-1234-ABCDEF12|OK" : null);
            Assert.Contains("Activation Failed: Invalid key or activation failed.\nPlease check the key and try again.", wrong);
            Assert.False(TrialManager.IsLicensed());
        }

        [Fact]
        public void PurchaseAsksBeforeOpeningThePricingPage()
        {
            var dialogs = Click("btnPurchaseLicense", null, f => "No");
            Assert.Single(dialogs);
            Assert.StartsWith("Purchase License: Complete your purchase on the website.", dialogs[0]);
        }

        [Fact]
        public void TheGptToggleIsSavedAndChoosesTheRibbon()
        {
            Click("btnToggleGPT", false);
            Assert.Equal("Hide", Setting("GPT"));
            // GetCustomUI returns the ribbon XML, which lacks oToggleDatabase while GPT is Hide
            // and has it again after Show.
            Assert.DoesNotContain("oToggleDatabase", ((Ribbon)outlook.Ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
            Click("btnToggleGPT", true);
            Assert.Equal("Show", Setting("GPT"));
            Assert.Contains("oToggleDatabase", ((Ribbon)outlook.Ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
        }

        [Fact]
        public void TheDatabaseToggleChecksTheBlocklistsAndClearsThemWhenSwitchedOff()
        {
            string ips = Path.Combine(Path.GetTempPath(), "ip.txt"), folders = Path.Combine(Path.GetTempPath(), "folder.txt");
            // The blank line is dropped, so Entry.IPs holds two entries; with this content,
            // switching the database on stores no DATABASE value.
            File.WriteAllText(ips, "10.0.0.1\n\nbob@corp.example\n");
            File.WriteAllText(folders, "Inbox\n");
            Assert.Equal(new[] { "10.0.0.1", "bob@corp.example" }, Entry.IPs);
            Click("btnToggleDatabase", true);
            Assert.Null(Setting("DATABASE"));

            // With only the IP address left, the same click stores Show. Switching off then stores
            // Hide, deletes both files, empties Entry.Folders and removes oToggleDatabase from the
            // ribbon XML until the next switch on.
            File.WriteAllText(ips, "10.0.0.1\n");
            Click("btnToggleDatabase", true);
            Assert.Equal("Show", Setting("DATABASE"));
            Click("btnToggleDatabase", false);
            Assert.Equal("Hide", Setting("DATABASE"));
            Assert.False(File.Exists(ips) || File.Exists(folders));
            Assert.Empty(Entry.Folders);
            Assert.DoesNotContain("oToggleDatabase", ((Ribbon)outlook.Ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
            Click("btnToggleDatabase", true);
            Assert.Contains("oToggleDatabase", ((Ribbon)outlook.Ribbon).GetCustomUI("Microsoft.Outlook.Explorer"));
        }
    }
}
