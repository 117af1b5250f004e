/*
 * Drives the add-in's private rating logic through OutlookFixture.Call and checks its exact
 * outputs. The areas covered are attachment threat levels, hyperlink listing and disabling, local
 * URL heuristics, VirusTotal report parsing, trial-hour accounting and license key checks.
 * Attachments are written to a temp file that keeps only the claimed extension, rated, then
 * deleted. All tests share the "Outlook" collection fixture, so xUnit runs them one at a time.
 * This matters because the temp paths are fixed names and the trial test rewrites shared trial
 * state before restoring it.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using OutlookProtection.DatabaseManagement;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookProtection.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection share one OutlookFixture instance and never run in
    /// parallel with each other.
    /// </summary>
    [Collection("Outlook")]
    public class RuleTests
    {
        private readonly OutlookFixture outlook;
        public RuleTests(OutlookFixture outlook) { this.outlook = outlook; }

        /// <summary>
        /// Takes alternating entry names and texts, so Zip("a","x") gives one entry "a" holding
        /// "x"; an odd count would index past the end of the array.
        /// </summary>
        private static byte[] Zip(params string[] namesAndContents)
        {
            using (var buffer = new MemoryStream())
            {
                // The archive is disposed before ToArray, which writes out its central directory;
                // copying the buffer earlier would give an unreadable zip.
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
                    for (int i = 0; i < namesAndContents.Length; i += 2)
                        using (var writer = new StreamWriter(zip.CreateEntry(namesAndContents[i]).Open()))
                            writer.Write(namesAndContents[i + 1]);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Only the extension of originalName reaches the file name, so any rating that depends on
        /// the full name must come from the second argument passed to GetThreatLevel.
        /// </summary>
        private string ThreatLevel(string originalName, byte[] content)
        {
            string path = Path.Combine(Path.GetTempPath(), "BralevoScan_test" + Path.GetExtension(originalName));
            File.WriteAllBytes(path, content);
            // The finally block removes the temp file even when GetThreatLevel throws.
            try { return (string)OutlookFixture.Call(outlook.AddIn, "GetThreatLevel", path, originalName); }
            finally { File.Delete(path); }
        }

        [Fact]
        public void AttachmentsAreRatedByWhatTheyHold()
        {
            // Four leading bytes followed by ASCII macro words, named as a legacy .doc below and
            // expected to rate SUSPICIOUS_MACRO.
            var ole = new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }.Concat(Encoding.ASCII.GetBytes("_VBA_PROJECT Document_Open Shell")).ToArray();
            string pdfPath = Path.Combine(Path.GetTempPath(), "BralevoScan_sample.pdf");
            // Saves the first attachment of the sample message so a real PDF with script can be
            // rated from disk.
            OutlookFixture.Call(MailFolder().Attachments.Cast<object>().First(), "SaveAsFile", pdfPath);

            // The same .docm layout rates CRITICAL when the macro has an auto-run sub and Shell,
            // but only MACRO for a plain sub on the next line.
            Assert.Equal("CRITICAL", ThreatLevel("a.docm", Zip("word/vbaProject.bin", "Sub AutoOpen()\nShell \"PowerShell -enc AA\"")));
            Assert.Equal("MACRO", ThreatLevel("a.docm", Zip("word/vbaProject.bin", "Sub Total()")));
            // A .docx with no macro project still rates SUSPICIOUS_MACRO when a relationship
            // targets a remote template.
            Assert.Equal("SUSPICIOUS_MACRO", ThreatLevel("a.docx", Zip("word/_rels/document.xml.rels", "<Relationship Target=\"https://evil.example/t.dotm\"/>")));
            Assert.Equal("SUSPICIOUS_MACRO", ThreatLevel("old.doc", ole));
            // The .jpeg name is ignored once the content is a zip; the result names the inner
            // entry and the detected container type.
            Assert.Equal("Threat detected: setup.exe (Type: Zip)", ThreatLevel("photo.jpeg", Zip("setup.exe", "MZ")));
            // Called directly rather than through ThreatLevel because the saved PDF already sits
            // at pdfPath.
            Assert.Equal("JavaScript in PDF", (string)OutlookFixture.Call(outlook.AddIn, "GetThreatLevel", pdfPath, "contract.pdf"));
            Assert.Equal("Corrupt or Fake PDF Header", ThreatLevel("fake.pdf", Encoding.ASCII.GetBytes("MZ not a pdf")));
            Assert.Equal("VBS Script", ThreatLevel("run.vbs", Encoding.ASCII.GetBytes("Set s = CreateObject(\"WScript.Shell\")")));
            Assert.Equal("CRITICAL_HTML", ThreatLevel("login.html", Encoding.ASCII.GetBytes("<html><script>steal()</script></html>")));
            Assert.Equal("SUSPICIOUS_HTML", ThreatLevel("login.htm", Encoding.ASCII.GetBytes("<form action=\"https://x.example\"><input></form>")));
            Assert.Equal("CRITICAL", ThreatLevel("invoice.pdf.exe", Encoding.ASCII.GetBytes("MZ")));
            // Script words in a .txt file still rate SAFE.
            Assert.Equal("SAFE", ThreatLevel("notes.txt", Encoding.ASCII.GetBytes("eval( in plain notes")));
            Assert.Equal("SAFE", ThreatLevel("data.csv", Encoding.ASCII.GetBytes("name,amount\nbob,3")));
            File.Delete(pdfPath);
        }

        private static Outlook.MailItem MailFolder() =>
            OutlookStandIn.MailFolder.ReadMail(Path.Combine(OutlookFixture.Root, "samples", "pdf-script.eml"));

        [Fact]
        public void LinksAreListedWithoutMailtoTheSendersHomepageAndTrustedHosts()
        {
            // The expected list drops mailto, tel, the sender's bare homepage and the two
            // well-known meeting and profile hosts. It keeps /deals because it has a path. The
            // pay.example link shows bank.example, so it is flagged as a mismatch and the shown
            // address is listed too. The plain-text www address gains https, and the repeated URL
            // appears only once.
            var mail = new Outlook.MailItem
            {
                SenderEmailAddress = "news@www.shop.example",
                HTMLBody = "<a href=\"mailto:x@y.example\">m</a><a href=\"tel:123\">t</a><a href=\"https://shop.example\">home</a>"
                    + "<a href=\"https://shop.example/deals\">https://shop.example/deals</a><a href=\"https://www.linkedin.com/in/x\">li</a>"
                    + "<a href=\"https://teams.microsoft.com/l\">join</a><a href=\"https://pay.example/now\">https://bank.example/</a>"
                    + "<p>or type www.other.example/path, and https://pay.example/now again</p>"
            };
            // Each returned object is printed with its ToString plus its HasMismatch property read
            // by reflection.
            var urls = ((IEnumerable)OutlookFixture.Call(outlook.AddIn, "ExtractHyperlinksWithCriteria", mail)).Cast<object>()
                .Select(u => $"{u} {OutlookFixture.Property(u, "HasMismatch")}").ToArray();
            Assert.Equal(new[] { "https://shop.example/deals False", "https://pay.example/now True", "https://bank.example/ False", "https://www.other.example/path False" }, urls);
        }

        [Fact]
        public void DisablingLinksTurnsThemToTextAndMarksVisibleAddresses()
        {
            // The rewritten HTML comes back in args[0], so the method's string parameter is passed
            // by reference.
            object[] args = { "<p><a href=\"https://a.example/x\">Click</a> <a href=\"https://b.example\">https://b.example</a></p>" };
            Assert.True((bool)OutlookFixture.Call(outlook.AddIn, "DisableLinksInEmail", args));
            // Anchor text "Click" is kept, while an anchor whose text is itself an address is
            // replaced by the marker.
            Assert.Equal("<p>Click [LINK DISABLED]</p>", args[0]);
            // Returns false when there was no link to change.
            Assert.False((bool)OutlookFixture.Call(outlook.AddIn, "DisableLinksInEmail", new object[] { "<p>no links</p>" }));
        }

        private static AiResult Heuristics(string url, string visibleText = null, string senderDomain = null) =>
            (AiResult)OutlookFixture.Call(typeof(AIManager), "RunLocalHeuristics", url, visibleText, senderDomain);

        [Fact]
        public void AiCheckHeuristicsScoreKeywordsHostsAndSender()
        {
            // A scheme-less URL on a listed host scores 0 with its own detail text.
            var safe = Heuristics("accounts.google.com/signin/verify");
            Assert.Equal(("SAFE", 0, "Known safe domain"), (safe.RiskLabel, safe.RiskScore, safe.Details));
            Assert.Equal(("SAFE", 24), Pair(Heuristics("https://shop.example/account/update")));
            // The scores here place the SAFE/SUSPICIOUS boundary somewhere between 24 and 54, and
            // 100 reads as PHISHING.
            Assert.Equal(("SUSPICIOUS", 54), Pair(Heuristics("http://10.1.2.3/login/verify")));
            Assert.Equal(("SUSPICIOUS", 72), Pair(Heuristics("https://a.b.c.d.e.example/x", "Verify your account now")));
            Assert.Equal(("SAFE", 22), Pair(Heuristics("https://other.example/login", null, "shop.example")));
            Assert.Equal(("PHISHING", 100), Pair(Heuristics("https://x.example/login", "login secure verify account update")));
        }

        private static (string, int) Pair(AiResult result) => (result.RiskLabel, result.RiskScore);

        [Fact]
        public void VirusTotalReportsAreReadIntoRisk()
        {
            // The flag selects which stats object is read: last_analysis_stats when false, stats
            // when true.
            AiResult Parse(string json, bool analysis) => (AiResult)OutlookFixture.Call(typeof(AIManager), "ParseVirusTotalReport", json, analysis);
            Assert.Equal(("PHISHING", 95), Pair(Parse("{\"data\":{\"attributes\":{\"last_analysis_stats\":{\"malicious\":3,\"suspicious\":1}}}}", false)));
            Assert.Equal(("SUSPICIOUS", 60), Pair(Parse("{\"data\":{\"attributes\":{\"stats\":{\"malicious\":0,\"suspicious\":2}}}}", true)));
            Assert.Equal("VirusTotal: clean", Parse("{\"data\":{\"attributes\":{\"stats\":{\"harmless\":70}}}}", true).Details);
            // Empty stats give the Error label rather than clean.
            Assert.Equal("Error", Parse("{\"data\":{\"attributes\":{\"stats\":{}}}}", false).RiskLabel);
            // Malformed JSON yields a result with an error detail instead of throwing.
            Assert.StartsWith("VT parse error", Parse("not json", false).Details);
        }

        /// <summary>
        /// Sets install time, last check time and accumulated hours directly.
        /// </summary>
        private static void TrialState(DateTime installed, DateTime lastCheck, double hours) =>
            OutlookFixture.Call(typeof(TrialManager), "UpdateTrialState", installed, lastCheck, hours);

        [Fact]
        public void TheTrialCountsItsHoursAndRefusesASetBackClock()
        {
            try
            {
                // 100 hours used shows as days; 230.5 hours used drops below a day, so the text
                // switches to hours.
                RibbonJobTests.DateTrial(DateTime.UtcNow.AddHours(-100));
                Assert.Equal("7 days remaining", TrialManager.GetRemainingTrialTime());
                RibbonJobTests.DateTrial(DateTime.UtcNow.AddHours(-230.5));
                Assert.Equal("14 hrs remaining", TrialManager.GetRemainingTrialTime());
                Assert.True(TrialManager.IsTrialValid());

                // 244 accumulated hours counts as expired.
                TrialState(DateTime.UtcNow.AddHours(-300), DateTime.UtcNow.AddHours(-1), 244);
                Assert.False(TrialManager.UpdateTrialUsage());
                // A last check two hours in the future means the clock went back, and usage is
                // refused.
                TrialState(DateTime.UtcNow, DateTime.UtcNow.AddHours(2), 0);
                Assert.False(TrialManager.UpdateTrialUsage());
            }
            finally
            {
                // Restores a fresh trial so later tests and the final assert see a valid state.
                RibbonJobTests.DateTrial(DateTime.UtcNow);
                TrialState(DateTime.UtcNow, DateTime.UtcNow, 0);
            }
            Assert.True(TrialManager.UpdateTrialUsage());
        }

        [Fact]
        public async System.Threading.Tasks.Task KeysOfTheWrongFormAreRefusedWithoutAskingTheServer()
        {
            // Each key is refused; afterwards neither the trial manager nor a new LicenseClient
            // reports a license.
            foreach (var key in new[] { "ABC-123", "OP-12345678", " OP-ACME-00000000 ", "OP-ACME-DEADBEEF" })
                Assert.False(await TrialManager.ActivateLicense(key));
            Assert.False(TrialManager.IsLicensed());
            Assert.False(new LicenseClient().IsAuthorizedUser());
        }
    }
}
