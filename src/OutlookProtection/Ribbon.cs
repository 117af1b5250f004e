/*
 * Builds the Outlook ribbon and reacts to its toggle buttons. GetCustomUI combines the license
 * client's authorization answer with the stored GPT and DATABASE settings and returns one of three
 * embedded ribbon XML resources. The toggle handlers write those same settings back as "Show" or
 * "Hide", run MainMethod when a feature is switched on, and call Invalidate so Office re-queries
 * the ribbon's controls. IsSuspiciousHtml is a standalone scorer that flags an HTML string from
 * scripts, forms, link wording and heading keywords.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using Applications = Microsoft.Office.Interop.Outlook.Application;
using Color = System.Drawing.Color;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;
using AngleSharp.Dom;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HtmlAgilityPack;
using AngleSharp;
using System.Net.Http;
using System.Diagnostics.Eventing.Reader;
using SharpCompress.Archives;
using SharpCompress.Common;
using iTextSharp.text.pdf;
using System.Web;
using PuppeteerSharp;
using Microsoft.Office.Interop.Outlook;
using OutlookProtection.DatabaseManagement;
using Entry = OutlookProtection.DatabaseManagement.Entry;

namespace OutlookProtection
{
    public partial class Ribbon : Office.IRibbonExtensibility
    {
        /// <summary>
        /// File names that the database toggle deletes from the user's temp folder when a
        /// non-authorized user switches the database off.
        /// </summary>
        private string[] configFiles = new string[] { "ip.txt", "domain.txt", "server.txt", "folder.txt" };
        private Office.IRibbonUI ribbon;
        private Outlook.Application outlookApp;


        /// <summary>
        /// Set by GetCustomUI on each call; together with showDatabase it decides which of the
        /// three ribbon layouts is returned.
        /// </summary>
        private bool showGPT;
        private bool showDatabase;

        /// <summary>
        /// One client instance is shared by GetCustomUI and the database toggle, so both ask the
        /// same object whether the user is authorized.
        /// </summary>
        private LicenseClient client = new LicenseClient();

        public string GetCustomUI(string ribbonID)
        {
            // Check if user is authorized
            bool isAuthorizedUser = client.IsAuthorizedUser();

            // Any stored value other than the exact string "Hide", including a missing value,
            // leaves the feature visible.
            this.showGPT = GetRegistryValue("GPT") != "Hide";  // Existing value from registry

            // Database visibility overrides to show UI if authorized user
            this.showDatabase = isAuthorizedUser ? true : GetRegistryValue("DATABASE") != "Hide";  // Show based on authorization and saved value

            // Only three layouts exist: both features, GPT without database, and a fallback for
            // everything else, so a hidden GPT always gets Ribbon_2 whatever the database setting
            // is.
            if (showGPT && showDatabase)
            {
                return GetResourceText("OutlookProtection.Ribbon.xml");
            }
            else if (showGPT && !showDatabase)
            {
                return GetResourceText("OutlookProtection.Ribbon_1.xml");
            }
            else
            {
                return GetResourceText("OutlookProtection.Ribbon_2.xml");
            }
        }

        /// <summary>
        /// Authorization is read first, then the signed-in Exchange user's primary SMTP address,
        /// lowercased so it can be compared with the four Entry lists.
        /// </summary>
        public async void OnToggleDatabaseClick(IRibbonControl control, bool pressed)
        {
            bool isDeveloper = client.IsAuthorizedUser();  // Check if the user is an authorized developer
            string userEmail = Globals.ThisAddIn.Application.Session.CurrentUser.AddressEntry.GetExchangeUser().PrimarySmtpAddress.ToLower();
            // If the person is not a developer, check if their email is not in any of the Blocklists at each control level
            if (!isDeveloper && (Entry.IPs.Contains(userEmail) || Entry.Domains.Contains(userEmail) || Entry.Servers.Contains(userEmail) || Entry.Folders.Contains(userEmail)))
            {
                // A non-authorized user found in any list gets no change at all: nothing is saved,
                // no files are removed and the ribbon is not refreshed.
                return;
            }
            if (pressed)
            {
                SetRegistryValue("DATABASE", "Show");

                // The ribbon is invalidated only after MainMethod's task completes.
                await MainMethod();

            }
            else
            {
                SetRegistryValue("DATABASE", "Hide");
                // List of files to delete (only if user is not a developer)
                if (!isDeveloper)
                {
                    // Each name is resolved against Path.GetTempPath(); files that are already
                    // gone are skipped, so repeating the toggle does nothing more.
                    foreach (var file in configFiles)
                    {
                        string filePath = Path.Combine(Path.GetTempPath(), file);
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);  // Delete the file if it exists and the user is not a developer
                        }
                    }
                }
            }
            ribbonUI.Invalidate();

        }

        /// <summary>
        /// The setting key comes from the control's Tag: "oToggleGPT" becomes "GPT", and a tag such
        /// as "oToggleDatabase" becomes "Database" and is stored as "DATABASE".
        /// </summary>
        public async void OnToggleButtonClick(IRibbonControl control, bool pressed)
        {
            // Get the setting name from the control tag (e.g., "oToggleGPT" -> "GPT")
            var settingName = control.Tag.Replace("oToggle", ""); // Remove "oToggle" prefix

            SetRegistryValue(settingName.ToUpper(), pressed ? "Show" : "Hide");
            // Only the GPT toggle starts MainMethod, and only when pressed; every other tag just
            // stores its value.
            if (settingName.ToUpper() == "GPT")
            {
                if (pressed)
                {
                    await MainMethod();
                }
            }
            ribbonUI.Invalidate();
        }

        /// <summary>
        /// An explicitly assigned application wins; until one is set, the getter falls back to the
        /// add-in's own Outlook application.
        /// </summary>
        public Outlook.Application Application
        {
            get { return this.outlookApp ?? Globals.ThisAddIn.Application; }
            set { this.outlookApp = value; }
        }

        /// <summary>
        /// Returns true on the first strong signal (any script, any form), otherwise scores anchors
        /// and then checks headings; an empty or whitespace string returns false without parsing.
        /// </summary>
        private bool IsSuspiciousHtml(string html)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(html))
                    return false;

                // Parse the HTML
                var context = BrowsingContext.New(Configuration.Default);
                // Blocks on the parse task because the method is synchronous.
                var document = context.OpenAsync(req => req.Content(html)).Result;

                // Check for any <script> tags
                if (document.Scripts.Length > 0)
                    return true;

                // Check for any <form> elements (common in phishing)
                if (document.QuerySelectorAll("form").Length > 0)
                    return true;

                // Analyze anchor tags
                var anchors = document.QuerySelectorAll("a");
                int phishingLinkScore = 0;

                foreach (var anchor in anchors)
                {
                    var href = anchor.GetAttribute("href");
                    // Only the link text is lowercased; the href keywords are matched
                    // case-sensitively as written.
                    var text = anchor.TextContent.ToLower();

                    // Check for "login", "verify", "download" in either the href or the link text
                    if (!string.IsNullOrEmpty(href) &&
                        (href.Contains("login") || href.Contains("verify") || href.Contains("download") ||
                         href.Contains("secure")))
                    {
                        phishingLinkScore++;
                    }

                    // Check for hidden text or misleading link names (e.g., "Click here to verify your account")
                    if (text.Contains("click here") || text.Contains("verify") || text.Contains("login"))
                    {
                        phishingLinkScore++;
                    }
                }

                // If too many suspicious links found, flag as phishing
                if (phishingLinkScore >= 3)  // Adjust threshold as needed
                {
                    return true;
                }

                // Additional keyword-based checks for word headings (like "Invoice", "Verify", etc.)
                string[] suspiciousWords = { "invoice", "verify", "login", "download", "alert", "important", "update" };

                foreach (var word in suspiciousWords)
                {
                    // Every h1 to h6 heading is searched for every word, so one heading such as
                    // "Important update" is enough to return true.
                    if (document.QuerySelectorAll("h1, h2, h3, h4, h5, h6").Any(h => h.TextContent.ToLower().Contains(word)))
                    {
                        return true; // If suspicious words in headings found, flag as phishing
                    }
                }

                return false;  // If no malicious elements or suspicious headings found, it's safe
            }
            catch (System.Exception ex)
            {
                Debug.WriteLine($"Error analyzing HTML: {ex.Message}");
                // A parse or query error yields false, the same answer as clean HTML.
                return false;  // If parsing fails, consider safe
            }
        }

        /// <summary>
        /// Reads the value GetRegistryValue returns for "LastCheckTime"; the task completes as soon
        /// as that read returns.
        /// </summary>
        public async Task MainMethod()
        {
            string lastCheckedtime = GetRegistryValue("LastCheckTime");
        }
    }
}
