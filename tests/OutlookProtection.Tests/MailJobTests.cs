using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OutlookProtection.Tests
{
    /// <summary>
    /// Every class in the "Outlook" collection runs one test at a time against the one shared
    /// fixture. State left by one test, such as open windows or saved settings, is therefore seen
    /// by the next.
    /// </summary>
    [Collection("Outlook")]
    public class MailJobTests
    {
        private readonly OutlookFixture outlook;
        public MailJobTests(OutlookFixture outlook) { this.outlook = outlook; }

        private Form UrlWindow => outlook.OpenForm("URL Verification");

        private string[] ListedUrls() => outlook.Run(() => UrlWindow == null ? new string[0]
            : Dialogs.Controls(UrlWindow).OfType<ListBox>().First().Items.Cast<object>().Select(u => u.ToString()).ToArray());

        /// <summary>
        /// The row selected first decides which link the button acts on: in the preview test, index
        /// 1 is the redirect and index 2 the unreachable link.
        /// </summary>
        private void Press(string button, int index = 0) => outlook.Run(() =>
        {
            var list = Dialogs.Controls(UrlWindow).OfType<ListBox>().First();
            list.SelectedIndex = index;
            Dialogs.Controls(UrlWindow).OfType<Button>().First(b => b.Text == button).PerformClick();
        });

        [Fact]
        public void StartupShowsTrialStatusAndTheTab()
        {
            Assert.Contains(outlook.StartupDialogs, d => d.StartsWith("Trial Status: Trial version: 11 days remaining"));
            Assert.True(outlook.Run(() => outlook.Window.TabVisible));
            Assert.Contains("btnToggleDatabase", outlook.Window.ControlIds);
        }

        [Fact]
        public void SelectingAMailWithLinksOpensTheUrlWindowAndWarnsOfAMismatch()
        {
            // Five anchors go in, but only the tracking link and the docs link are expected, in
            // mail order. The shop home page, the mailto link and the support.microsoft.com link
            // are left out.
            var mail = outlook.Mail("Your order", "<p><a href=\"https://tracking.example/parcel\">Track</a> "
                + "<a href=\"https://shop.example/\">home</a> <a href=\"mailto:a@shop.example\">mail</a> "
                + "<a href=\"https://support.microsoft.com/x\">help</a> <a href=\"https://docs.example/a\">https://docs.example/a</a></p>");
            outlook.Select(mail);
            Assert.Equal(new[] { "https://tracking.example/parcel", "https://docs.example/a" }, ListedUrls());

            var warnings = outlook.Run(() =>
            {
                var list = Dialogs.Controls(UrlWindow).OfType<ListBox>().First();
                var label = Dialogs.Controls(UrlWindow).OfType<Label>().First(l => l.ForeColor == System.Drawing.Color.Red);
                // Index 1 is the docs link, whose visible text equals its URL, so the red label
                // must be hidden. Index 0 shows "Track" for the tracking URL, so the mismatch
                // warning must appear.
                list.SelectedIndex = 1;
                bool matchShown = label.Visible;
                list.SelectedIndex = 0;
                return new[] { matchShown, label.Visible && label.Text.StartsWith("Warning: The URL differs") };
            });
            Assert.Equal(new[] { false, true }, warnings);
        }

        [Fact]
        public void ASpamMailGetsTheWarning()
        {
            var dialogs = outlook.Select(outlook.Mail("Cheap offer", null, "This is SPAM, buy now"));
            Assert.Contains("Warning: This email contains SPAM. It is highly recommended to delete it.", dialogs);
            Thread.Sleep(2100);
        }

        [Fact]
        public void AThreatInAnAttachmentOpensTheAlertAndACleanMailNone()
        {
            Assert.Contains(outlook.Select(outlook.Sample("pdf-script.eml")), d => d.StartsWith("BralevoProtections: CRITICAL SECURITY ALERT"));
            Assert.Empty(outlook.Select(outlook.Sample("clean.eml")));
            // This mail has no link at all, only a form posting to an outside address, and it must
            // still be reported as suspicious.
            Assert.Contains(outlook.Select(outlook.Mail("Account", "<form action=\"https://form.example/\"><input name=\"p\"></form>")),
                d => d.StartsWith("BralevoProtections: ") && d.Contains("This email contains suspicious link patterns"));
        }

        [Fact]
        public void PreviewShowsTheScreenshotWarnsOfARedirectAndOfAFailingLink()
        {
            using (var server = new PageServer())
            {
                var links = new[] { server.Url + "page", server.Url + "redirect", "http://127.0.0.1:9/" };
                var mail = outlook.Mail("Offer", string.Concat(links.Select(l => $"<a href=\"{l}\">{l}</a> ")));
                outlook.Select(mail);

                var picture = outlook.Run(() => Dialogs.Answer(() =>
                {
                    Press("Preview");
                    Dialogs.WaitFor(() => outlook.OpenForm("Screenshot Preview")?.Controls.OfType<PictureBox>().Any() == true, 60000);
                }, f => null));
                // The dialogs collected while waiting up to 60 s for the PictureBox become the
                // failure message here.
                Assert.True(outlook.Run(() => outlook.OpenForm("Screenshot Preview")?.Controls.OfType<PictureBox>().Any() == true), string.Join("\n", picture));

                // The redirect keeps server and port and changes only the host name, which is
                // already enough for the warning; the prompt is answered No.
                var redirect = outlook.Run(() => Dialogs.Answer(() => { Press("Preview", 1); Dialogs.Pump(3000); }, f => "No"));
                Assert.Contains(redirect, d => d.StartsWith("Redirect Warning: Warning: The URL redirects to a different address."));

                var failure = outlook.Run(() => Dialogs.Answer(() => { Press("Preview", 2); Dialogs.Pump(10000); }, f => null));
                Assert.Contains(failure, d => d.StartsWith("Suspicious Link Detected:"));
            }
        }

        [Fact]
        public void AiCheckAsksForAKeyOnceAndShowsTheLocalResult()
        {
            // With an unreachable host and the path /secure-login/verify, the local result with no
            // key must read PHISHING, score 95/100.
            var mail = outlook.Mail("Login", "<a href=\"http://127.0.0.1:9/secure-login/verify\">here</a>");
            outlook.Select(mail);
            var dialogs = outlook.Run(() => Dialogs.Answer(() =>
            {
                Press("AI Check");
                Dialogs.WaitFor(() => outlook.OpenForm("AI Check Result") != null);
            }, f => f.Text == "VirusTotal API Key Required" ? "|OK" : null));
            Assert.Contains(dialogs, d => d.StartsWith("Local Mode: No key entered."));
            var result = outlook.Run(() => Dialogs.Controls(outlook.OpenForm("AI Check Result")).OfType<RichTextBox>().First().Text);
            Assert.Contains("► Risk: PHISHING", result);
            Assert.Contains("► Score: 95/100", result);
            Assert.Contains("Note: VirusTotal unavailable", result);

            using (var server = new PageServer())
                Assert.Equal("SAFE", System.Threading.Tasks.Task.Run(() => AIManager.AnalyzeUrlAsync(server.Url + "Offer")).Result.RiskLabel);
        }

        [Fact]
        public void DisableTurnsLinksToTextAndSavesTheMail()
        {
            var mail = outlook.Mail("Links", "<p><img src=\"https://cdn.example/logo.png\" alt=\"logo\"> Visit <a href=\"https://promo.example/win\">https://promo.example/win</a></p>");
            outlook.Select(mail);
            outlook.Run(() => Dialogs.Answer(() => Press("Disable"), f => null));
            Assert.DoesNotContain("<a ", mail.HTMLBody);
            Assert.Contains("<img src=\"[LINK DISABLED]\" alt=\"logo\"> Visit [LINK DISABLED]</p>", mail.HTMLBody);
            // The reading pane shows the change because the mail was saved, and the window redraws
            // the shown mail on Saved.
            Assert.Contains("[LINK DISABLED]", outlook.Run(() => outlook.Window.ReadingPaneText));
        }

        [Fact]
        public void DeleteAsksThenDeletesTheMail()
        {
            var mail = outlook.Mail("Unwanted", "<a href=\"https://unwanted.example/x\">x</a>");
            outlook.Select(mail);
            var dialogs = outlook.Run(() => Dialogs.Answer(() => Press("Delete"), f => "Yes"));
            Assert.Contains("Confirm Delete: Are you sure you want to delete this email?", dialogs);
            // After Yes, the mail's Deleted event removes it from the window's list.
            Assert.DoesNotContain(mail, outlook.Run(() => outlook.Window.Mails.ToList()));
        }

        [Fact]
        public void OpeningTheSelectedMailInItsOwnWindowScansItAgain()
        {
            var mail = outlook.Mail("Again", "<a href=\"https://again.example/x\">x</a>");
            outlook.Select(mail);
            // The window from the first scan is closed and 3.1 s pass, so the list read at the end
            // can only come from the scan that opening the mail raises.
            outlook.Run(() => UrlWindow.Close());
            Thread.Sleep(3100);
            outlook.Run(() => { outlook.Window.Open(mail); Dialogs.Pump(500); });
            Assert.Equal(new[] { "https://again.example/x" }, ListedUrls());
        }
    }

    /// <summary>Pages on 127.0.0.1 for Preview: /page, /Offer (paths keep their case), and /redirect which moves to another host name.</summary>
    public sealed class PageServer : IDisposable
    {
        private const string Page = "<html><body><h1>Hello from the test page</h1></body></html>";
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor reads back into Url.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public PageServer()
        {
            listener.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Respond(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        /// <summary>Each connection on its own thread: the browser may hold one open without asking anything.</summary>
        private void Respond(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream);
                    // A request line such as "GET /page HTTP/1.1" splits into method, path and
                    // version; the header lines after it are read and dropped up to the blank
                    // line.
                    var request = reader.ReadLine().Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    // Paths are compared exactly: /page and /Offer give the page, /redirect gives
                    // a 302 to localhost on the same port, and anything else gives a 404.
                    string head = request[1] == "/redirect"
                        ? $"HTTP/1.1 302 Found\r\nLocation: {Url.Replace("127.0.0.1", "localhost")}page\r\n"
                        : request[1] == "/page" || request[1] == "/Offer" ? "HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n" : "HTTP/1.1 404 Not Found\r\n";
                    // Content-Length is always the page's length, which is also its byte count
                    // since the page is ASCII; a HEAD request gets the same head with no body.
                    var response = Encoding.ASCII.GetBytes(head + $"Content-Length: {Page.Length}\r\nConnection: close\r\n\r\n"
                        + (request[0] == "HEAD" ? "" : Page));
                    stream.Write(response, 0, response.Length);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stopping the listener makes AcceptTcpClient throw, which ends the Serve loop in its
        /// empty catch.
        /// </summary>
        public void Dispose() => listener.Stop();
    }
}
