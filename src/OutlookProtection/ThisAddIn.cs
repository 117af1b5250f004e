/*
 * Scans the email selected in Outlook and warns the user about threats and links. Selection and
 * inspector events lead to ProcessEmail, which debounces repeats, shows a SPAM notice, scores the
 * HTML body and every attachment saved to a temp file, folds the results into one threat level and
 * shows an alert form on a background task. It then extracts the email's links, drops trusted and
 * excluded hosts, and shows a URL verification form whose buttons preview a link through a
 * headless Chromium screenshot, run an AI check, strip the links from the email or delete it. The
 * event handlers share state fields such as lastProcessedEmailId, lastProcessedTime, urlForm,
 * isUrlFormOpen and the disabled-link dictionaries, and the URL form is always closed before a new
 * one is built.
 */
using System;
using Office = Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Drawing;
using OutlookProtection.Properties;
using System.Threading;
using System.Runtime.InteropServices;
using AngleSharp;
using iTextSharp.text.pdf;
using SharpCompress.Archives;
using SharpCompress.Common;
using System.IO.Compression;
using System.Security.Principal;
using System.Net.Sockets;
using OutlookProtection.DatabaseManagement;
using System.Web;
using System.Security.Cryptography;
using PuppeteerSharp;
using System.Threading.Tasks;
using Point = System.Drawing.Point;
using Microsoft.Office.Core;
using System.Xml.Linq;

namespace OutlookProtection
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Shows nothing for a licensed copy; otherwise tells the user either that the trial has
        /// expired or how much trial time TrialManager reports as left.
        /// </summary>
        private void ShowTrialStatus()
        {
            if (TrialManager.IsLicensed()) return;

            if (!TrialManager.IsTrialValid())
            {
                System.Windows.Forms.MessageBox.Show("Your trial period has expired.\nPlease activate the product.",
                                               "Trial Expired",
                                               System.Windows.Forms.MessageBoxButtons.OK,
                                               System.Windows.Forms.MessageBoxIcon.Warning);
            }
            else
            {
                string timeLeft = TrialManager.GetRemainingTrialTime();
                System.Windows.Forms.MessageBox.Show($"Trial version: {timeLeft} remaining.",
                                               "Trial Status",
                                               System.Windows.Forms.MessageBoxButtons.OK,
                                               System.Windows.Forms.MessageBoxIcon.Information);
            }

        }
        /// <summary>
        /// Serves the PuppeteerSharp assembly from the add-in's own embedded resources when the
        /// runtime cannot find it on disk; every other assembly name returns null so normal
        /// resolution failure continues.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.StartsWith("PuppeteerSharp,"))
            {
                // Look for the embedded DLL
                var resourceName = typeof(ThisAddIn).Assembly
                    .GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("PuppeteerSharp.dll"));

                // The resource is matched by its name suffix, so the first manifest resource
                // ending in "PuppeteerSharp.dll" is used whatever its namespace prefix.
                if (resourceName == null)
                    return null;

                using (var stream = typeof(ThisAddIn).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    var assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    // The assembly is loaded from the byte array read out of the resource stream,
                    // not from a file path.
                    return Assembly.Load(assemblyData);
                }
            }
            return null;
        }
        protected override void OnStartup()
        {
            base.OnStartup();
        }
        /// <summary>
        /// Office calls this to obtain the ribbon callback object; a new Ribbon is returned each
        /// time it is asked.
        /// </summary>
        protected override Office.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon();
        }

        /// <summary>
        /// Handles a change of selection in the main Outlook window. Only the first selected item
        /// is considered and only if it is a mail item; any other item type leaves the URL form as
        /// it is.
        /// </summary>
        private void Explorer_SelectionChange()
        {
            Outlook.Selection selection = null;
            Outlook.MailItem mailItem = null;
            try
            {
                // 1. Get the current selection from Outlook
                selection = Application.ActiveExplorer()?.Selection;

                // Outlook collections are 1-based, so selection[1] is the first selected item.
                if (selection != null && selection.Count > 0)
                {
                    // Only the first selected email is scanned
                    mailItem = selection[1] as Outlook.MailItem;

                    if (mailItem != null)
                    {
                        // Only close the form if the selection changed to a NEW email
                        // This stops the form from flickering or closing during content checks
                        if (mailItem.EntryID != this.lastProcessedEmailId)
                        {
                            CloseUrlForm();
                        }

                        // Call the email processing logic
                        ProcessEmail(mailItem);
                    }
                }
                else
                {
                    // Close the URL form if no email is selected or the selection is cleared
                    CloseUrlForm();
                }
            }
            catch (System.Exception)
            {
                // Silent catch to prevent Outlook from crashing if the selection is cleared rapidly
            }
            finally
            {
                // 2. Properly release COM objects from memory
                if (mailItem != null) Marshal.ReleaseComObject(mailItem);
                // The finally block releases both COM references whether processing succeeded,
                // returned early or threw, so Outlook does not hold them until garbage collection.
                if (selection != null) Marshal.ReleaseComObject(selection);
            }
        }
        /// <summary>
        /// Handles a new Outlook window. Events arriving within 2000 ms of the last handled one are
        /// dropped: windows opening at 0 ms and 1500 ms run once, a third at 2100 ms runs again.
        /// Note that OnEmailSelected works on the explorer selection, not on the inspector's own
        /// item.
        /// </summary>
        private void Inspectors_NewInspector(Outlook.Inspector inspector)
        {
            // Check how much time has passed since the last event
            DateTime now = DateTime.Now;
            if ((now - lastEventTime) < TimeSpan.FromMilliseconds(2000))
            {
                return; // Skip if the event fired recently (within 2 seconds)
            }

            // Update the last event time
            lastEventTime = now;

            // Process the inspector if it contains a MailItem
            if (inspector.CurrentItem is Outlook.MailItem)
            {
                OnEmailSelected();
            }
        }

        /// <summary>
        /// Thin entry point that hands the item straight to ProcessEmail with all of its debouncing
        /// and checks.
        /// </summary>
        private void StartContentCheck(Outlook.MailItem mailItem)
        {
            ProcessEmail(mailItem);
        }
        // Method to show a warning message
        private void ShowWarning(string message)
        {
            // Any failure of the message box is swallowed so a warning can never throw back into
            // an Outlook event.
            try
            {
                System.Windows.Forms.MessageBox.Show(message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (System.Exception)
            {
            }
        }

        // Method to reset the warning message state
        private void CloseWarningMessage()
        {
            // Only clears the flag; no form or message box is closed here.
            isWarningMessageShown = false;
        }

        /// <summary>
        /// Decides per attachment whether it is scanned. Anything above 2 * 1024 * 1024 = 2,097,152
        /// bytes is skipped unless scanLarge is on, so a 3 MB .docx returns false with scanLarge
        /// off and follows scanOffice with it on.
        /// </summary>
        private bool ShouldScanAttachment(string ext, long size, bool scanLarge, bool scanOffice, bool scanVideo, bool scanOther)
        {
            if (size > 2 * 1024 * 1024 && !scanLarge) return false;

            // Group 1: Office Documents
            string[] onlyOfficeExts = { ".doc", ".docx", ".docm", ".xls", ".xlsx", ".xlsm", ".xlsb", ".ppt", ".pptx", ".pptm", ".vsd", ".vsdx", ".mpp" };
            // The match is exact and case-sensitive, so ext must already be lowercased with its
            // leading dot, which ProcessEmail guarantees; extensions outside this list, video
            // files included, follow scanOther.
            if (onlyOfficeExts.Contains(ext)) return scanOffice;

            // Group 2: Everything else (PDF, ZIP, JS, etc.)
            return scanOther;
        }

        /// <summary>
        /// Runs the full scan of one received email and then drives the URL form. The order
        /// matters: gates (scanner switch, license, repeat timers) come first, then the SPAM
        /// notice, then the body and attachment scans, the alert, and finally link extraction.
        /// </summary>
        public void ProcessEmail(Outlook.MailItem mailItem)
        {
            if (mailItem == null) return;

            // --- 1. PANEL STATUS CHECK ---
            // Check if the "Scanner On" button is ON in the Ribbon settings
             if (!Ribbon.Instance.IsScriptEnabled())
            {
                // With the scanner switched off, a URL form left from an earlier email is closed
                // so it does not describe the wrong message.
                this.CloseUrlForm();
                return;
            }

            // Silently stop if trial/license is invalid
            if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid()) return;

            // One timestamp is taken here and reused for both the repeat check and
            // lastProcessedTime below.
            DateTime now = DateTime.Now;

            // --- 2. ANTI-BLINKING & SPAM TIMEOUT ---
            if (this.lastProcessedEmailId == mailItem.EntryID && (now - this.lastProcessedTime).TotalMilliseconds < 3000)
                return;

            // This gate applies to every email: for 2000 ms after any SPAM notice the whole method
            // returns early, so even a different email is not scanned in that window.
            if ((now - this.lastSpamWarningTime).TotalMilliseconds < 2000)
                return;

            // Handle "SPAM" keyword warning
            if ((mailItem.Subject?.IndexOf("SPAM", StringComparison.OrdinalIgnoreCase) >= 0 || mailItem.Body?.IndexOf("SPAM", StringComparison.OrdinalIgnoreCase) >= 0) &&
                (DateTime.Now - this.lastSpamWarningTime).TotalMilliseconds >= 2000)
            {
                // Short pause so the MessageBox appears on top
                Thread.Sleep(100);
                // Pumps pending window messages so the notice is created above Outlook's freshly
                // repainted window.
                System.Windows.Forms.Application.DoEvents();

                // The lock and isProcessingWarning let other code see that a SPAM notice is on
                // screen; the message box blocks this thread until the user clicks OK.
                lock (this.warningLock)
                {
                    this.isProcessingWarning = true;

                    // The active form, if any, becomes the message box owner; with no active form
                    // the box is shown without an owner.
                    IntPtr ownerHandle = IntPtr.Zero;
                    if (Form.ActiveForm != null)
                    {
                        ownerHandle = Form.ActiveForm.Handle;
                    }
                    IWin32Window owner = ownerHandle != IntPtr.Zero ? System.Windows.Forms.Control.FromHandle(ownerHandle) : null;

                    System.Windows.Forms.MessageBox.Show(owner,
                        "This email contains SPAM. It is highly recommended to delete it.",
                        "Warning",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    System.Windows.Forms.Application.DoEvents();
                    this.lastSpamWarningTime = DateTime.Now;
                    this.isProcessingWarning = false;
                }

                // lastSpamWarningTime is taken after the box is dismissed, so the 2000 ms cooldown
                // starts when the user closes it, not when it opened.
                this.hasDisplayedWarning = true;
            }

            // The email is marked processed before the draft check, so an unsent item also starts
            // the 3000 ms repeat window.
            this.lastProcessedEmailId = mailItem.EntryID;
            this.lastProcessedTime = now;

            // Unsent items and compose windows get no scan and no URL form.
            try
            {
                // --- 3. EARLY EXIT & DRAFT CHECK ---
                if (!mailItem.Sent || IsInComposeMode()) return;

                // --- 4. RETRIEVE RIBBON SETTINGS ---
                bool scanLarge = Ribbon.Instance.IsScanLargeAttachmentsEnabled();
                // The ribbon toggles are read once per email, so a toggle changed mid-scan affects
                // the next email only.
                bool scanOffice = Ribbon.Instance.IsScanOfficeFilesEnabled();
                bool scanVideo = Ribbon.Instance.IsScanVideoFilesEnabled();
                bool scanOther = Ribbon.Instance.IsScanOtherFilesEnabled();

                // Severity order used below, low to high: SAFE, MACRO, SUSPICIOUS_BODY or
                // SUSPICIOUS_HTML, SUSPICIOUS_MACRO, CRITICAL; a level only ever moves upward.
                string highestThreat = "SAFE";

                // --- 5. TEXT SCAN (HTML BODY) ---
                try
                {
                    // A script in the body yields CRITICAL, which also skips the attachment loop;
                    // a form or dense keyword links yield SUSPICIOUS_BODY. A failing body scan is
                    // ignored and leaves the level unchanged.
                    if (!string.IsNullOrEmpty(mailItem.HTMLBody))
                    {
                        string htmlResult = this.AnalyzeHtmlContent(mailItem.HTMLBody);
                        if (htmlResult == "CRITICAL_HTML") highestThreat = "CRITICAL";
                        else if (htmlResult == "SUSPICIOUS_HTML" && highestThreat != "CRITICAL") highestThreat = "SUSPICIOUS_BODY";
                    }
                }
                catch { }

                // --- 6. ATTACHMENT SCAN ---
                if (highestThreat != "CRITICAL")
                {
                    // Attachments are visited in Outlook's order and the loop stops at the first
                    // CRITICAL result.
                    foreach (Attachment attachment in mailItem.Attachments)
                    {
                        string originalName = attachment.FileName;
                        // Path.GetExtension returns "" for a name without a dot, which is never an
                        // Office extension, so such files fall under scanOther.
                        string ext = Path.GetExtension(originalName).ToLower();

                        // Check if we should scan this file based on Ribbon toggles
                        if (!ShouldScanAttachment(ext, attachment.Size, scanLarge, scanOffice, scanVideo, scanOther))
                            continue;

                        // Save to Temp for forensic scan
                        string tempFilePath = Path.Combine(Path.GetTempPath(), "BralevoScan_" + Guid.NewGuid().ToString().Substring(0, 8) + ext);

                        try
                        {
                            // GetThreatLevel receives both the temp copy, for content checks, and
                            // the original name, for the name-based checks.
                            attachment.SaveAsFile(tempFilePath);
                            string localResult = GetThreatLevel(tempFilePath, originalName);

                            // Free-text results are mapped by substring: "Threat detected: x.exe",
                            // "JavaScript in PDF" or "Corrupt or Fake PDF Header" contain THREAT,
                            // SCRIPT or FAKE once uppercased and become CRITICAL; a result that
                            // matches none of the branches leaves the level unchanged.
                            if (!string.IsNullOrEmpty(localResult) && localResult != "SAFE")
                            {
                                string upResult = localResult.ToUpper();

                                // Priority Logic: Only upgrade threat level
                                if (upResult.Contains("CRITICAL") || upResult.Contains("THREAT") || upResult.Contains("SCRIPT") || upResult.Contains("FAKE"))
                                {
                                    // Breaking out of the loop still runs the finally block below,
                                    // so the temp copy is deleted.
                                    highestThreat = "CRITICAL";
                                    break;
                                }
                                else if (upResult.Contains("SUSPICIOUS_MACRO"))
                                {
                                    if (highestThreat != "CRITICAL") highestThreat = "SUSPICIOUS_MACRO";
                                }
                                else if (upResult.Contains("SUSPICIOUS_BODY") || upResult.Contains("SUSPICIOUS_HTML"))
                                {
                                    // The uppercased result itself is stored, so the alert form
                                    // receives SUSPICIOUS_BODY or SUSPICIOUS_HTML exactly as the
                                    // scanner produced it.
                                    if (highestThreat != "CRITICAL" && highestThreat != "SUSPICIOUS_MACRO") highestThreat = upResult;
                                }
                                else if (upResult == "MACRO" && highestThreat == "SAFE")
                                {
                                    highestThreat = "MACRO";
                                }
                            }
                        }
                        catch (System.Exception exSave)
                        {
                            // --- The Antivirus Sniper Logic ---
                            // This catches the "Blocked" attachment specifically so we don't crash.
                            if (exSave.Message.ToLower().Contains("cannot save") ||
                                exSave.Message.ToLower().Contains("virus") ||
                                exSave.Message.ToLower().Contains("blocked"))
                            {
                                // Save failures whose message mentions a block or a virus are
                                // treated as CRITICAL and end the scan of the remaining
                                // attachments.
                                highestThreat = "CRITICAL";
                                break;
                            }
                            // This catch also receives exceptions thrown by GetThreatLevel; any
                            // such failure that is not a block raises SAFE to SUSPICIOUS_MACRO and
                            // leaves any higher level alone.
                            if (highestThreat == "SAFE") highestThreat = "SUSPICIOUS_MACRO";
                        }
                        finally
                        {
                            // Runs for every outcome, including continue and break, so no scanned
                            // copy stays in the temp folder.
                            if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
                        }
                    }
                }

                // --- 7. UI DISPLAY ---
                if (highestThreat != "SAFE")
                {
                    // We use Task.Run on EVERY threat level to prevent Outlook window lag
                    System.Threading.Tasks.Task.Run(async () => {
                        // Wait ~0.3s for the UI thread to be ready
                        await System.Threading.Tasks.Task.Delay(300);

                        // The alert is built on a thread-pool task; if any form of this process is
                        // open, BeginInvoke moves the dialog onto that form's UI thread.
                        Form firstOpenForm = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault();
                        // The owner of the alert is Outlook's main window, wrapped so ShowDialog
                        // can take a raw handle.
                        var parentWindow = new WindowWrapper(Process.GetCurrentProcess().MainWindowHandle);

                        // If a form is already open, use BeginInvoke to trigger the pop-up
                        if (firstOpenForm != null)
                        {
                            // highestThreat is captured by the lambda; it is not changed after
                            // this point, so the form shows the final level.
                            firstOpenForm.BeginInvoke(new System.Action(() =>
                            {
                                using (var alert = new BralevoSecurityAlertForm(highestThreat))
                                {
                                    alert.TopMost = true;
                                    alert.ShowDialog(parentWindow);
                                }
                            }));
                        }
                        else
                        {
                            // If no form exists, show it directly from the background task
                            using (var alert = new BralevoSecurityAlertForm(highestThreat))
                            {
                                alert.TopMost = true;
                                alert.ShowDialog(parentWindow);
                            }
                        }
                    });

                    // Refreshing the time here extends the 3000 ms repeat window to start after
                    // the alert was queued.
                    this.lastProcessedTime = DateTime.Now;
                }

                // Logic below runs instantly so the user always sees links/preview actions
                var urls = this.ExtractHyperlinksWithCriteria(mailItem);
                // The link list is shown for every scanned email, whatever the threat level; an
                // email with no remaining links closes any open URL form.
                if (urls.Any())
                {
                    this.DisplayUrlForm(urls);
                    this.lastUrlFormDisplayTime = DateTime.Now;
                }
                else
                {
                    this.CloseUrlForm();
                }
            }
            catch (System.Exception)
            {
                // Silent catch for background processing
            }
        }
        /// <summary>
        /// True when the active inspector holds an unsent mail item or the reading pane has an
        /// unsent inline reply; any COM error counts as not composing.
        /// </summary>
        private bool IsInComposeMode()
        {
            try
            {
                // Check Inspector (detached windows or Preview Pane)
                var inspector = Application.ActiveInspector();
                if (inspector != null && inspector.CurrentItem is Outlook.MailItem mail && !mail.Sent)
                {
                    return true;
                }

                // Check Explorer (Inline Reply in Reading Pane)
                var explorer = Application.ActiveExplorer();
                if (explorer != null)
                {
                    var inlineMail = explorer.ActiveInlineResponse as Outlook.MailItem;
                    if (inlineMail != null && !inlineMail.Sent)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Detects a container by content: the first two bytes matching the ZIP signature or the
        /// first four matching the OLE signature. Any ZIP archive passes, not only Office files,
        /// and a file shorter than 8 bytes leaves the missing header bytes as zero.
        /// </summary>
        private bool IsOfficeContainer(string filePath)
        {
            try
            {
                byte[] header = new byte[8];
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    fs.Read(header, 0, header.Length);
                }

                // CHECK 1: ZIP Magic Bytes (PK\x03\x04)
                if (header[0] == 0x50 && header[1] == 0x4B)
                    return true;

                // CHECK 2: OLE Magic Bytes (D0 CF 11 E0) - Used by older .doc, .xls, and LNK
                byte[] oleMagic = { 0xD0, 0xCF, 0x11, 0xE0 };
                if (header.Take(4).SequenceEqual(oleMagic))
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Classifies one saved attachment. Checks run in a fixed order: dangerous double
        /// extensions in the original name, Office structure, media and text types that are passed
        /// as SAFE, HTML analysis, and finally the generic ContainsHiddenScript path, whose null
        /// becomes SAFE.
        /// </summary>
        private string GetThreatLevel(string filePath, string originalName)
        {
            string fileName = originalName.ToLower();
            string extension = Path.GetExtension(fileName).ToLower();

            // 1. FILE NAMING OBFUSCATION (Double Extension Catch)
            // "Safe" double extensions like .pdf.pdf or .doc.doc pass
            if (fileName.Count(f => f == '.') > 1)
            {
                string[] dangerousTypes = { ".exe", ".vbs", ".js", ".ps1", ".bat", ".scr", ".com", ".jar" };
                // The final extension is part of the check too, so any name with at least two dots
                // ending in a listed type is CRITICAL, but a single-dot "setup.exe" is not caught
                // here.
                if (fileName.Split('.').Skip(1).Any(part => dangerousTypes.Contains("." + part))) return "CRITICAL";
            }

            // --- THE SHIELD LOGIC: Scan if Binary OR specific Office extensions ---
            bool isBinary = IsOfficeContainer(filePath);
            // StartsWith covers the whole .doc, .xls, .ppt and .vsd families (for example .docx
            // and .xlsb), while the template forms are listed one by one.
            bool isOfficeExtension = extension.StartsWith(".doc") || extension.StartsWith(".xls") ||
                                     extension.StartsWith(".ppt") || extension.StartsWith(".vsd") ||
                                     extension == ".mpp" || extension == ".docm" || extension == ".xlsm" ||
                                     extension == ".pptm" || extension == ".dotm" || extension == ".xltm" || extension == ".potm";


            if (isBinary || isOfficeExtension)
            {
                // It's likely Office - Run the source code extractor
                string officeStructResult = ScanOfficeFileStructure(filePath);
                // A null structure result means nothing was found, and the file continues to the
                // checks below.
                if (officeStructResult != null) return officeStructResult; // Return threat if found
            }

            // --- MEDIA & SAFE TYPE FILTER: Skip deep text scanning for these ---
            string[] safeTypes = { ".mp4", ".mov", ".avi", ".mp3", ".jpg", ".png", ".gif", ".txt" };
            // Only the listed extensions skip the remaining content checks; a file that reached
            // here with one of them is SAFE.
            if (safeTypes.Contains(extension)) return "SAFE";

            // 2. HTML & Web Attachments (Gmail/PayPal/Banking Spoofing)
            if (extension == ".html" || extension == ".htm")
            {
                return AnalyzeHtmlWithAngleSharp(filePath);
            }

            return ContainsHiddenScript(filePath) ?? "SAFE";
        }
        /// <summary>
        /// Scores an HTML string and returns CRITICAL_HTML, SUSPICIOUS_HTML or SAFE. A script
        /// returns CRITICAL_HTML at once and a form returns SUSPICIOUS_HTML; otherwise each http(s)
        /// link adds 1 and each link whose text, title or aria-label holds a keyword as a whole
        /// word adds 2, with 4 as the threshold.
        /// </summary>
        private string AnalyzeHtmlContent(string html)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(html)) return "SAFE";

                var context = AngleSharp.BrowsingContext.New(AngleSharp.Configuration.Default);
                // Blocks on the parse task; any parse error falls to the catch and yields SAFE.
                var document = context.OpenAsync(req => req.Content(html)).Result;

                // 1. Critical Checks (Instant Return)
                if (document.Scripts.Length > 0) return "CRITICAL_HTML";
                if (document.QuerySelectorAll("form").Length > 0) return "SUSPICIOUS_HTML";

                // 2. The Link-Density Calculation
                var anchors = document.QuerySelectorAll("a");
                int externalLinkCount = 0;

                foreach (var anchor in anchors)
                {
                    string href = anchor.GetAttribute("href")?.ToLower() ?? "";
                    if (string.IsNullOrEmpty(href)) continue;
                    // mailto: and tel: links are ignored entirely and neither count as external
                    // nor get a keyword check.
                    if (href.StartsWith("mailto:") || href.StartsWith("tel:")) continue;

                    if (href.StartsWith("http"))
                    {
                        externalLinkCount++;
                    }

                    // A missing title or aria-label concatenates as an empty string, so the text
                    // is never null here.
                    string text = (
                        anchor.TextContent + " " +
                        anchor.GetAttribute("title") + " " +
                        anchor.GetAttribute("aria-label")
                    );

                    text = text.Replace("&nbsp;", " ");
                    // Whitespace runs collapse to one space before matching, so multi-word
                    // keywords also match across line breaks.
                    text = Regex.Replace(text, @"\s+", " ").Trim().ToLowerInvariant();

                    if ( 
                        !string.IsNullOrWhiteSpace(text) &&
                        text.Length >= 2 &&
                        new[]
                        {
        "invoice","payment","login","verify","download",
        "review","claim","fix","update","confirm",
        "pay now","secure","access","validate","reset","password"
                    }.Any(k => Regex.IsMatch(text, $@"\b{Regex.Escape(k).Replace(@"\ ", @"\s+")}\b", RegexOptions.IgnoreCase)))
                    {
                        // Example: two external links, one reading "Verify account", give 1 + 1 +
                        // 2 = 4, which reaches the threshold; a keyword link with a relative href
                        // still adds its 2 points.
                        externalLinkCount += 2;
                    }
                }

                // 3. Final Decision
                if (externalLinkCount >= 4)
                {
                    return "SUSPICIOUS_HTML";
                }

                return "SAFE";
            }
            catch
            {
                return "SAFE";
            }
        }

        /// <summary>
        /// Reads the whole file as text and scores it like a message body; a read failure is
        /// reported as SAFE.
        /// </summary>
        private string AnalyzeHtmlWithAngleSharp(string filePath)
        {
            try
            {
                // Read the file contents before passing to AngleSharp
                string html = File.ReadAllText(filePath);
                return AnalyzeHtmlContent(html);
            }
            catch (System.Exception)
            {
                return "SAFE";
            }
        }

        /// <summary>
        /// Scans compressed archives (ZIP, RAR, 7Z) for executable entries,
        /// detecting the archive type from the actual file header.
        /// </summary>
        private string PerformDeepSecurityScan(string filePath)
        {
            try
            {
                // The type comes from the file's header bytes, not from its extension, so a
                // renamed archive is still opened.
                ArchiveType actualType = GetActualArchiveType(filePath);
                if (actualType == ArchiveType.None) return null;

                // Open archive for reading
                using (var archive = SharpCompress.Archives.ArchiveFactory.OpenArchive(filePath))
                {
                    // Only entry names are checked; the contents of entries, nested archives
                    // included, are not opened.
                    foreach (var entry in archive.Entries)
                    {
                        // Skip directories, only scan actual files
                        if (entry.IsDirectory) continue;

                        // Security Check: Flag presence of executables within any archive
                        if (IsExecutableFile(entry.Key))
                        {
                            // The returned text contains "Threat", which ProcessEmail maps to
                            // CRITICAL.
                            return $"Threat detected: {entry.Key} (Type: {actualType})";
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Errors are appended to a log file in the temp folder and the method reports no
                // threat.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "EvvorixScan.log"), $"Scan Error: {ex.Message}\n");
            }

            return null;
        }

        /// <summary>
        /// Identifies the archive format from the first 12 bytes; files shorter than 12 bytes and
        /// unreadable files are None.
        /// </summary>
        private ArchiveType GetActualArchiveType(string filePath)
        {
            try
            {
                byte[] header = new byte[12];
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fs.Length < 12) return ArchiveType.None;
                    fs.Read(header, 0, 12);
                }

                // BitConverter gives uppercase pairs such as "50-4B-03-04-..."; removing the
                // dashes leaves 24 hex digits that are compared by prefix.
                string hex = BitConverter.ToString(header).Replace("-", "");

                // Office Open XML documents share this ZIP prefix, so they also come back as Zip.
                if (hex.StartsWith("504B0304")) return ArchiveType.Zip;
                if (hex.StartsWith("526172211A07")) return ArchiveType.Rar;
                if (hex.StartsWith("377ABCAF271C")) return ArchiveType.SevenZip;
                if (hex.StartsWith("FD377A585A00")) return ArchiveType.Xz;
                if (hex.StartsWith("1F8B")) return ArchiveType.GZip;
                // This check looks at bytes 2 to 4 (hex digits 4 to 9) instead of the file start.
                if (hex.Length >= 10 && hex.Substring(4, 6) == "2D6C68") return ArchiveType.Lzh;

                return ArchiveType.None;
            }
            catch { return ArchiveType.None; }
        }
        /// <summary>
        /// True only when the first four bytes equal the PDF signature; a shorter file keeps zeros
        /// in the header and returns false, as does a read error.
        /// </summary>
        private bool VerifyIsPdf(string filePath)
        {
            try
            {
                byte[] header = new byte[4];
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Read(header, 0, 4);
                }

                // 25 50 44 46 is %PDF
                return BitConverter.ToString(header).Replace("-", "") == "25504446";
            }
            catch { return false; }
        }


        /// <summary>
        /// Flags a PDF whose catalog has a JavaScript name tree, an open action dictionary carrying
        /// a JS entry, or any document-level additional actions (AA) entry.
        /// </summary>
        private bool CheckPdfForScripts(PdfDictionary catalog)
        {
            PdfDictionary names = catalog.GetAsDict(PdfName.Names);
            if (names != null && names.GetAsDict(PdfName.Javascript) != null) return true;

            PdfDictionary openAction = catalog.GetAsDict(PdfName.Openaction);
            if (openAction != null && openAction.Get(PdfName.Js) != null) return true;

            if (catalog.Get(PdfName.Aa) != null) return true;

            return false;
        }

        /// <summary>
        /// Picks one check by extension and content and returns null or SAFE when nothing is found.
        /// Office extensions go to the structure scan; files whose header is an archive go to the
        /// entry-name scan; the rest are checked by name, PDF structure, script type, HTML, and
        /// finally a keyword scan of the first 50 KiB.
        /// </summary>
        private string ContainsHiddenScript(string filePath)
        {
            string extension = Path.GetExtension(filePath).ToLower();
            ArchiveType actualArchiveType = GetActualArchiveType(filePath);

            // 1. INTELLIGENCE: Deep Structure Scan for Office Files
            // Office files are naturally ZIP formats.
            // We skip the file signature check for them and go straight to deep inspection.
            if (extension.StartsWith(".doc") || extension.StartsWith(".xls") ||
                extension.StartsWith(".ppt") || extension == ".mpp" || extension == ".vsdx")
            {
                // Office files are routed here before the archive check, because their ZIP header
                // would otherwise send them to the entry-name scan.
                string structResult = ScanOfficeFileStructure(filePath);

                // If it's a legit Macro, verify if it is actually a malware-capable script
                if (structResult == "MACRO")
                {
                    string hiddenResult = ContainsHiddenScript(filePath);
                    if (hiddenResult != null && hiddenResult != "SAFE")
                    {
                        // Upgrade the macro to a critical threat
                        return "CRITICAL";
                    }
                }
                return structResult; // Return SUSPICIOUS_MACRO or SAFE
            }

            // 2. COMPRESSED ARCHIVE SCANNING
            // Only run this if the file is NOT an office file
            if (actualArchiveType != ArchiveType.None)
            {
                // An archive with no executable entry returns null here, and no other check runs
                // on it.
                return PerformDeepSecurityScan(filePath);
            }

            // 3. APPLICATION / BINARY INTELLIGENCE
            try
            {
                // Check Double Extensions (e.g., invoice.pdf.zip or doc.exe)
                if (Path.GetFileName(filePath).Count(f => f == '.') > 1)
                    return "Suspicious Double Extension";

                // Check for Fake PDF Signature vs Archive
                if (actualArchiveType != ArchiveType.None && extension == ".pdf")
                    return "Spoofed File Type (Archive in PDF wrapper)";

                // For other archives that were missed above, run deep scan
                if (actualArchiveType != ArchiveType.None)
                {
                    string deepScanResult = PerformDeepSecurityScan(filePath);
                    if (deepScanResult != null) return deepScanResult;
                    return null;
                }

                // PDFs are checked three ways: the header signature, scripts in the catalog, and
                // script keywords in the first 100 KiB.
                if (extension == ".pdf")
                {
                    // 1. Verify actual PDF Magic Number
                    if (!VerifyIsPdf(filePath)) return "Corrupt or Fake PDF Header";

                    // The reader is disposed on every path, including the early returns inside the
                    // block.
                    using (PdfReader reader = new PdfReader(filePath))
                    {
                        PdfDictionary catalog = reader.Catalog;
                        if (CheckPdfForScripts(catalog)) return "JavaScript in PDF";
                        if (ContainsSuspiciousScript(ReadFilePreview(filePath, 1024 * 100))) return "PowerShell Command in PDF Metadata";
                    }

                }

                // Check app executables (PowerShell & Scripts Toggle)
                if (extension == ".js" || extension == ".vbs" || extension == ".ps1")
                {
                    // Script files are read in full; the label is built from the extension, so
                    // ".ps1" gives "PS1 Script", which ProcessEmail maps to CRITICAL.
                    if (ContainsSuspiciousScript(File.ReadAllText(filePath)))
                        return $"{extension.Substring(1).ToUpper()} Script";
                }

                // HTML ENGINE
                if (extension == ".html" || extension == ".htm")
                {
                    return AnalyzeHtmlWithAngleSharp(filePath);
                }

                // 4. Final Content Pattern Scan (for .doc, .xls, and general files)
                string preview = ReadFilePreview(filePath, 1024 * 50);
                // Any file type that reached here gets the keyword scan; a hit is reported as a
                // script pattern, which ProcessEmail also treats as CRITICAL.
                if (ContainsSuspiciousScript(preview))
                {
                    return "Malicious Script Pattern (Keyword Match)";
                }
            }
            catch (IOException ioEx)
            {
                // IF IT IS BLOCKED BY WINDOWS (Virus or Unwanted)
                if (ioEx.Message.ToLower().Contains("virus") || ioEx.Message.ToLower().Contains("potentially unwanted"))
                    return "CRITICAL";

                // --- BYPASS KEYWORD SCAN FOR COMMON ARCHIVES/PDFS ---
                // PDFs, Images, and Standard Office XML docs often produce false positive keywords
                string[] commonFalsePositives = { ".pdf", ".jpg", ".png", ".xlsx", ".docx", ".mp4" };
                // After an I/O error, the keyword scan is still tried unless the extension is one
                // of the listed common types.
                if (!commonFalsePositives.Contains(extension))
                {
                    string preview = ReadFilePreview(filePath, 1024 * 50);
                    if (ContainsSuspiciousScript(preview))
                    {
                        return "Malicious Script Pattern (Keyword Match)";
                    }
                }
                return null;
            }

            return null;
        }

        /// <summary>
        /// Scans inside the ZIP headers using pure .NET to find VBA/Macros and hidden scripts.
        /// </summary>
        private string ScanOfficeFileStructure(string filePath)
        {
            // Two passes: first the file is opened as a ZIP package and its macro project,
            // relationship files and XML parts are inspected; if that fails or finds no macro
            // project, the raw bytes of the whole file are scored. Results are CRITICAL,
            // SUSPICIOUS_MACRO, MACRO or null.
            try
            {
                // METHOD 1: THE CONTAINER SCAN (For Modern X-Office Files)
                // We use a separate try block here so if the container scan fails, the binary scan still runs
                try
                {
                    using (ZipArchive archive = ZipFile.OpenRead(filePath))
                    {
                        bool hasMacrosContainer = false;
                        // The score is shared by every vbaProject.bin in the package, so points
                        // from several macro projects add up.
                        int scoreContainer = 0;

                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            string entryLower = entry.FullName.ToLower();

                            if (entryLower.EndsWith("vbaproject.bin"))
                            {
                                hasMacrosContainer = true;
                                using (Stream stream = entry.Open())
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    stream.CopyTo(ms);
                                    byte[] macroBytes = ms.ToArray();
                                    // ASCII decoding turns the binary project into searchable
                                    // text; non-ASCII bytes become '?' and only plain-ASCII
                                    // keywords can match.
                                    string content = System.Text.Encoding.ASCII.GetString(macroBytes);

                                    bool scriptAutoOpen = false;
                                    bool scriptHasShell = false;

                                    if (content.Contains("AutoOpen") || content.Contains("Document_Open")) scriptAutoOpen = true;
                                    if (content.Contains("Shell") || content.Contains("CreateObject") || content.Contains("WScript.Shell")) scriptHasShell = true;

                                    // Weights: PowerShell or cmd.exe 5, a downloader call 5, a
                                    // shell or CreateObject call 3, an auto-open handler 1.
                                    if (content.Contains("PowerShell") || content.Contains("cmd.exe")) scoreContainer += 5;
                                    if (content.Contains("URLDownloadToFile") || content.Contains("DownloadFile")) scoreContainer += 5;
                                    if (scriptHasShell) scoreContainer += 3;
                                    if (scriptAutoOpen) scoreContainer++;

                                    // Example: CreateObject plus Document_Open scores 3 + 1 = 4,
                                    // which is SUSPICIOUS_MACRO; adding PowerShell reaches 9,
                                    // which is CRITICAL.
                                    if (scoreContainer >= 7) return "CRITICAL";
                                    if (scoreContainer >= 4) return "SUSPICIOUS_MACRO";
                                }
                            }
                            // Relationship files pointing to external web addresses
                            if (entryLower.Contains(".rels"))
                            {
                                using (StreamReader relsReader = new StreamReader(entry.Open()))
                                {
                                    string contents = relsReader.ReadToEnd().ToLower();
                                    if (contents.Contains("http://") || contents.Contains("https://")) return "SUSPICIOUS_MACRO";
                                }
                            }
                            // Scan all XML parts for malicious strings
                            if (entryLower.EndsWith(".xml"))
                            {
                                using (StreamReader readerSafe = new StreamReader(entry.Open()))
                                {
                                    string xmlContent = readerSafe.ReadToEnd();
                                    // Every XML part gets the same keyword list as script files,
                                    // and a single hit makes the whole document CRITICAL.
                                    if (ContainsSuspiciousScript(xmlContent)) return "CRITICAL";
                                }
                            }
                        }

                        // A package with a macro project below 4 points is reported as plain
                        // MACRO; a package without one leaves this block and continues to the raw
                        // scan.
                        if (hasMacrosContainer)
                        {
                            if (scoreContainer >= 7) return "CRITICAL";
                            if (scoreContainer >= 4) return "SUSPICIOUS_MACRO";
                            return "MACRO";
                        }
                    }
                }
                catch (System.Exception exModern)
                {
                    // If the container scan fails (like Access Denied), we check if it's an antivirus block
                    if (exModern.Message.ToLower().Contains("virus")) return "CRITICAL";
                    // Otherwise, we ignore the error and continue with the binary scan
                }

                // METHOD 2: THE BINARY SOURCE CODE SCAN (For old OLE Office files)
                // This allows us to see the raw text of the file
                byte[] allBytes = File.ReadAllBytes(filePath);
                // The whole file is read into memory and decoded as ASCII so that keywords stored
                // in binary or compressed streams can be found as text.
                string fileContent = System.Text.Encoding.ASCII.GetString(allBytes);

                // Weights here differ from the package scan: a VBA marker 1, PowerShell or cmd.exe
                // 5, shell 2, auto-open 1, with the same 7 and 4 thresholds.
                int score = 0;
                bool hasAutoOpen = false;
                bool hasShell = false;

                // Structural Markers
                if (fileContent.Contains("VBA") || fileContent.Contains("_VBA_PROJECT"))
                    score++;

                // Execution Keywords
                if (fileContent.Contains("AutoOpen") || fileContent.Contains("Document_Open"))
                    hasAutoOpen = true;

                if (fileContent.Contains("Shell") || fileContent.Contains("CreateObject"))
                    hasShell = true;

                // High-Risk Signatures (Severity +5)
                if (fileContent.Contains("PowerShell") || fileContent.Contains("cmd.exe"))
                    score += 5;

                // --- WEIGHTED SCORING LOGIC ---
                // Action keywords are slightly more suspicious when found together
                if (hasShell)
                    score += 2;

                if (hasAutoOpen)
                    score += 1;

                // Final categorization
                if (score >= 7) return "CRITICAL";
                if (score >= 4) return "SUSPICIOUS_MACRO";
                // Examples: VBA + Shell + AutoOpen = 1 + 2 + 1 = 4 gives SUSPICIOUS_MACRO; a bare
                // VBA marker gives MACRO; PowerShell + Shell = 7 gives CRITICAL; a score of 0
                // falls through to null.
                if (score > 0) return "MACRO";
            }
            catch (System.Exception)
            {
            }

            // Errors in the raw pass are swallowed, so an unreadable file also returns null, the
            // same as a clean one.
            return null; // File scanned cleanly
        }

        /// <summary>
        /// Compares the first four bytes with the signature expected for .pdf, .zip and .rar, and
        /// rejects a shortcut header on any file not named .lnk; other extensions pass, and a read
        /// error also counts as passing.
        /// </summary>
        private bool VerifyFileIntegrity(string filePath, string extension)
        {
            try
            {
                byte[] header = new byte[4];
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fs.Read(header, 0, 4);
                }

                string hex = BitConverter.ToString(header).Replace("-", "");

                // PDF Check: Must start with %PDF (25 50 44 46)
                if (extension == ".pdf" && hex != "25504446") return false;

                // ZIP/Office Check: Must start with PK (50 4B)
                if (extension == ".zip" && !hex.StartsWith("504B")) return false;

                // RAR Check: Must start with Rar! (526172)
                if (extension == ".rar" && !hex.StartsWith("526172")) return false;

                // LNK Shortcut Check: LNK files start with 4C000000
                if (hex == "4C000000" && extension != ".lnk") return false;

                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Returns at most bytesToRead bytes from the file start decoded as UTF-8; invalid
        /// sequences become replacement characters and any error returns an empty string, which
        /// matches no pattern.
        /// </summary>
        private string ReadFilePreview(string filePath, int bytesToRead)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A file shorter than the limit is read in full, and an empty file gives an
                    // empty string.
                    byte[] buffer = new byte[Math.Min(bytesToRead, (int)fs.Length)];
                    fs.Read(buffer, 0, buffer.Length);
                    return System.Text.Encoding.UTF8.GetString(buffer);
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// True if any listed pattern appears anywhere in the text, ignoring case; because matching
        /// is by substring, short patterns such as "-ep" or "IEX" also match inside longer text.
        /// </summary>
        private bool ContainsSuspiciousScript(string fileContent)
        {
            string[] suspiciousPatterns = new string[]
            {
        // Code Execution & Obfuscation
        "eval(", "ActiveXObject", "WScript.Shell",
        "CreateObject", "shell.exec",
        
        // PowerShell
        "powershell", "pwsh",
        
        // Execution Policy / Command Line Options
        "-ExecutionPolicy", "-Execution", "-ep",
        "Bypass", "EncodedCommand", "-enc", "-e ",
        "Invoke-Expression", "IEX",
        "-WindowStyle Hidden", "-w hidden",
        
        // Network Downloaders
        "Net.WebClient", "DownloadFile", "DownloadString"
            };

            return suspiciousPatterns.Any(pattern =>
                fileContent.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
        }


        /// <summary>
        /// Collects the links to show for an email in three passes over the HTML body: anchor tags,
        /// raw URLs in the decoded text, and a final anchor pass over the body after the first
        /// "&gt; " that only runs when nothing was found. The seen set deduplicates by normalized
        /// URL across all passes, so the first pass to find a URL decides its visible text.
        /// </summary>
        private List<UrlInfo> ExtractHyperlinksWithCriteria(Outlook.MailItem mailItem)
        {
            var urls = new List<UrlInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // 1. Get the HTML Body
                string htmlBody = mailItem.HTMLBody;
                // A body without HTML yields an empty list, and the URL form is then closed by the
                // caller.
                if (string.IsNullOrEmpty(htmlBody)) return urls;

                var doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(htmlBody);

                // --- EXCLUSION LOGIC ---
                var hrefNodes = doc.DocumentNode.SelectNodes("//a[@href]");
                var excludedDomains = Ribbon.Instance.GetExcludedDomains()?.ToList() ?? new List<string>();
                // Exclusions are reduced to bare hosts; entries without a dot are dropped and
                // duplicates removed case-insensitively.
                var normalizedExclusions = excludedDomains
                    .Select(d => NormalizeDomain(d))
                    .Where(d => !string.IsNullOrEmpty(d) && d.Contains('.')) // optional safety
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                string senderEmail = mailItem.SenderEmailAddress;
                // The sender domain is the part after the first '@', lowercased; a null sender
                // address throws and the outer catch returns the still empty list.
                string senderDomain = (senderEmail.Split('@').Length > 1) ? senderEmail.Split('@')[1].ToLower() : "";

                string normalizedSenderDomain = NormalizeDomain(senderDomain);

                // 2. Extract Hyperlinks from <a> tags
                if (hrefNodes != null)
                {
                    foreach (var node in hrefNodes)
                    {
                        string href = node.GetAttributeValue("href", string.Empty).Trim();
                        string visibleText = node.InnerText.Trim();

                        // Anchors with no text, such as image-only links, are skipped.
                        if (string.IsNullOrEmpty(href) || string.IsNullOrEmpty(visibleText)) continue;
                        if (href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) continue;

                        // --- CHECK EXCLUSION BEFORE ADDING ---
                        System.Uri uri;
                        // Only absolute URLs can be tested against the trusted and excluded hosts;
                        // relative hrefs are still added.
                        if (System.Uri.TryCreate(href, System.UriKind.Absolute, out uri))
                        {
                            if (IsExcludedOrTrusted(uri, normalizedSenderDomain, normalizedExclusions))
                                continue;
                        }
                        AddUrl(urls, seen, href, visibleText);
                    }
                }

                // 3. Extract Raw URLs from Text Body
                var plainTextRegex = new Regex(@"(?:https?://|www\.)[^\s<>""]+", RegexOptions.IgnoreCase);
                var bodyText = HttpUtility.HtmlDecode(htmlBody);

                // This pass also sees URLs written in attribute values, but the seen set drops
                // those already added from anchors.
                foreach (Match match in plainTextRegex.Matches(bodyText))
                {
                    string href = match.Value.Trim();
                    href = href.TrimEnd('.', ',', ';', ':', '"', '\'', ')', ']', '>');
                    if (href.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) href = "https://" + href;
System.Uri uri;
                    if (!System.Uri.TryCreate(href, System.UriKind.Absolute, out uri) ||
                        IsExcludedOrTrusted(uri, normalizedSenderDomain, normalizedExclusions))
                        continue;
                    // The URL is its own visible text here, so raw URLs are never flagged as
                    // mismatched.
                    AddUrl(urls, seen, href, href);
                }

                // 4. Final Fallback
                int separatorIndex = htmlBody.IndexOf("> ", StringComparison.OrdinalIgnoreCase);
                // separatorIndex > 0 excludes a body that starts with "> " or does not contain it.
                if (separatorIndex > 0 && urls.Count == 0)
                {
                    string remainingBody = htmlBody.Substring(separatorIndex);
                    HtmlAgilityPack.HtmlDocument remainingDoc = new HtmlAgilityPack.HtmlDocument();
                    try
                    {
                        // Wrapping the tail in a div gives the parser a single root for an HTML
                        // fragment cut at an arbitrary point.
                        remainingDoc.LoadHtml("<div>" + remainingBody + "</div>");
                        var remainingNodes = remainingDoc.DocumentNode.SelectNodes("//a[@href]");
                        if (remainingNodes != null)
                        {
                            foreach (var node in remainingNodes)
                            {
                                string href = node.GetAttributeValue("href", string.Empty).Trim();
                                string visibleText = node.InnerText.Trim();
                                if (string.IsNullOrEmpty(href) || string.IsNullOrEmpty(visibleText)) continue;
                                if (href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) || href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)) continue;
System.Uri uri;
                    if (System.Uri.TryCreate(href, System.UriKind.Absolute, out uri))
                    {
                        if (IsExcludedOrTrusted(uri, normalizedSenderDomain, normalizedExclusions))
                            continue;
                    }
                                AddUrl(urls, seen, href, visibleText);
                            }
                        }
                    }
                    catch { }
                }

                return urls;
            }
            catch { return urls; }
        }

        /// <summary>
        /// Returns true when a link should be left out of the list: the sender's own homepage, a
        /// host in the user's exclusions, or a host or URL matching the built-in list of platform
        /// and collaboration services.
        /// </summary>
        private bool IsExcludedOrTrusted(System.Uri uri, string normalizedSenderDomain, List<string> excludedDomains)
        {
            string host = uri.Host?.ToLower() ?? "";
            string normalizedHost = NormalizeDomain(host);
            string fullUrl = NormalizeUrl(uri.ToString()).ToLower();

            // --- 1. SENDER WEBSITE FILTER (Host + Path) ---
            // --- Allow only the main homepage of sender's domain ---
            bool isSenderHomepageLink = !string.IsNullOrEmpty(normalizedSenderDomain)
                && normalizedHost == normalizedSenderDomain
                && string.IsNullOrEmpty(uri.PathAndQuery.Trim('/')); // Only homepage allowed

            if (isSenderHomepageLink)
                return true;


            // --- 2. CUSTOM EXCLUSION LIST CHECK ---
            // Checks the database entries provided by the user
            bool isExcludedManual = excludedDomains.Any(d =>
    string.Equals(normalizedHost, d, StringComparison.OrdinalIgnoreCase)
    || normalizedHost.EndsWith("." + d, StringComparison.OrdinalIgnoreCase)
);

            // --- 3. THE MICROSOFT BLOCK ---
            // This block ensures that links to 'aka.ms' or MS-Word tracking URLs are never flagged as phishing.
            if (normalizedHost.EndsWith("microsoft.com") || normalizedHost.EndsWith("office.com") ||
    normalizedHost.EndsWith("w3.org") || fullUrl.Contains("aka.ms") ||
    fullUrl.Contains("dialin.teams.microsoft.com") || fullUrl.Contains("teams.microsoft.com") ||
    fullUrl.Contains("www.webex.com") || fullUrl.Contains("outlook.com") || fullUrl.Contains("linkedin.com") || fullUrl.Contains("licdn.com") || fullUrl.Contains("alibaba.com") ||
    fullUrl.Contains("sharepoint.com") || fullUrl.Contains("schemas.microsoft.com") ||
    fullUrl.Contains(".msonormal")) // Specific check for MS-Word 'freespace' tags
            {
                return true;
            }

            // The manual exclusion result is returned only after the built-in list has been
            // checked.
            return (isExcludedManual);
        }

        /// <summary>
        /// Adds a URL to the list if it doesn't already exist (based on normalized comparison).
        /// </summary>
        private void AddUrl(List<UrlInfo> urls, HashSet<string> seen, string href, string visibleText)
        {
            string normalized = NormalizeUrl(href);
            if (string.IsNullOrEmpty(normalized)) return;

            // Prevent duplicates
            if (seen.Contains(normalized)) return;

            seen.Add(normalized);
            urls.Add(new UrlInfo
            {
                Url = href,
                VisibleText = visibleText,
                HasMismatch = !string.Equals(NormalizeUrl(href), NormalizeUrl(visibleText), StringComparison.OrdinalIgnoreCase)
            });
        }

        /// <summary>
        /// Normalizes a URL by removing protocol, www, and trailing slashes, and converting to lowercase.
        /// </summary>
        private string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;

            try
            {
                // Ensure protocol exists for the Uri constructor
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;

                System.Uri uri = new System.Uri(url);
                string host = uri.Host.ToLower();
                if (host.StartsWith("www.")) host = host.Substring(4);

                string path = uri.PathAndQuery.TrimEnd('/');
                return host + path;
            }
            catch
            {
                // Text that still cannot be parsed is compared as its trimmed lowercase form.
                return url.Trim().ToLower();
            }
        }
        /// <summary>
        /// Universal Normalization: This helps extract base.tld from full URLs or raw input
        /// </summary>
        private static string NormalizeDomain(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            string domain = input.ToLower().Trim();

            if (!domain.StartsWith("http://") && !domain.StartsWith("https://"))
                domain = "http://" + domain;

            if (Uri.TryCreate(domain, UriKind.Absolute, out Uri uri))
            {
                string host = uri.Host.ToLower();
                if (host.StartsWith("www."))
                    host = host.Substring(4);
                return host;
            }

            return input.ToLower().Trim(); // fallback for weird strings
        }


        /// <summary>
        /// True for strings carrying Word style class names or an '@', neither of which is treated
        /// as a web link.
        /// </summary>
        private bool IsInvalidUrlPattern(string url)
        {
            string lowerUrl = url.ToLowerInvariant();
            return lowerUrl.Contains("msonospacing") ||
                   lowerUrl.Contains("msohyperlink") ||
                   lowerUrl.Contains("@");
        }

        /// <summary>
        /// Accepts only strings Uri can parse as absolute and rejects ones carrying Word's
        /// MsoNormal class or ending in an HTML head fragment.
        /// </summary>
        private bool IsValidUrl(string url)
        {
            try
            {
                var uri = new System.Uri(url);

                if (url.IndexOf(".MsoNormal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    url.EndsWith("><head><meta", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private IEnumerable<string> ExtractVisibleUrls(string text)
        {
            string pattern = @"(?:https?://)?(?:www\.)?([a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}(?:[/#][^\s<>""]*)?(?=\s|$|<|>|""|[\.,)])";
            return Regex.Matches(text, pattern, RegexOptions.IgnoreCase)
                        .Cast<Match>()
                        .Select(m => {
                            string url = m.Value;
                            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                                url = "https://" + url;
                            return url;
                        })
                        .Where(u => !string.IsNullOrEmpty(u) && IsValidUrl(u) && !u.Contains("@"));
        }

        /// <summary>
        /// Closes the URL form only while isUrlFormOpen is set, and the AI result form whenever it
        /// exists. Invoke moves the Close onto the form's own thread when called from a background
        /// task, and the finally blocks clear the references even if closing throws.
        /// </summary>
        private void CloseUrlForm()
        {
            if (urlForm != null && !urlForm.IsDisposed && isUrlFormOpen)
            {
                try
                {
                    if (urlForm.InvokeRequired)
                    {
                        // If called from a background thread, marshal to the UI thread
                        urlForm.Invoke(new System.Action(() => urlForm.Close()));
                    }
                    else
                    {
                        urlForm.Close();
                    }

                    // Give the UI a moment to process the close event
                    Thread.Sleep(50);
                }
                catch (System.Exception)
                {
                    // Ignore exceptions that might occur while closing the form
                }
                finally
                {
                    urlForm = null;
                    isUrlFormOpen = false;
                }
            }

            if (aiResultForm != null && !aiResultForm.IsDisposed)
            {
                try
                {
                    if (aiResultForm.InvokeRequired)
                    {
                        // If called from a background thread, marshal to the UI thread
                        aiResultForm.Invoke(new System.Action(() => aiResultForm.Close()));
                    }
                    else
                    {
                        aiResultForm.Close();
                    }

                }
                catch (System.Exception)
                {
                    // Ignore exceptions that might occur while closing the form
                }
                finally
                {
                    aiResultForm = null;
                }
            }
        }

        /// <summary>
        /// Checks the name's suffix, ignoring case, so archive entry paths such as "dir/run.EXE"
        /// also match.
        /// </summary>
        private bool IsExecutableFile(string fileName)
        {
            // List of executable extensions to look for within attachments
            string[] executableExtensions = { ".exe", ".bat", ".cmd", ".js", ".vbs", ".ps1", ".scr", ".msi", ".iso", ".img", ".jar" };
            return executableExtensions.Any(ext => fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The comparison uses the lowercased extension, so ".JPG" counts as an image.
        /// </summary>
        private bool IsImageAttachment(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

            return imageExtensions.Contains(extension);
        }

        // Event handler when an email is selected
        private void OnNewEmailSelected(Outlook.MailItem mailItem)
        {
            hasDisplayedWarning = false; // Reset the flag for the new email

            // Check if the active form is already open, and close it if it is
            if (isUrlFormOpen)
            {
                CloseUrlForm();
            }

            var urls = ExtractHyperlinksWithCriteria(mailItem);

            // If no suspicious content or URLs are found, simply skip the URL form
            if (!urls.Any())
            {
                currentUrls = null;  // Clear current URLs for clean state
                return;  // Skip further processing if nothing suspicious is found
            }

            // Set the current URLs to the new list (filtered by criteria)
            currentUrls = urls.ToList();

            // Display URL form with filtered URLs
            DisplayUrlForm(urls);
        }

        /// <summary>
        /// Reads the first selected item through a separately created Application object; any COM
        /// error or a non-mail first item returns null.
        /// </summary>
        private Outlook.MailItem GetSelectedMailItem()
        {
            try
            {
                Outlook.Selection selection = new Outlook.Application().ActiveExplorer().Selection;
                if (selection != null && selection.Count > 0)
                {
                    Outlook.MailItem selectedMailItem = selection[1] as Outlook.MailItem;
                    if (selectedMailItem != null)
                    {
                        return selectedMailItem;
                    }
                }
            }
            catch (System.Exception)
            {
            }
            return null;  // Returns null if no email is selected
        }

        /// <summary>
        /// Closes any URL form first, then scans the selected email unless the same email was
        /// processed less than 2000 ms ago; ProcessEmail applies its own 3000 ms check after this.
        /// </summary>
        private void OnEmailSelected()
        {
            CloseUrlForm();
            Outlook.MailItem selectedEmail = GetSelectedMailItem();

            if (selectedEmail != null)
            {
                DateTime currentTime = DateTime.Now;
                if (selectedEmail.EntryID == lastProcessedEmailId)
                {
                    if ((currentTime - lastProcessedTime).TotalMilliseconds < 2000)
                    {
                        return; // Skip the same email processing if within 2 seconds
                    }
                }

                ProcessEmail(selectedEmail);
            }
            else
            {
                CloseUrlForm();
            }

            // Reset the displayed warning flag when the email has changed
            hasDisplayedWarning = false;
        }


        /// <summary>
        /// Rewrites the HTML so no link can be clicked: each anchor is replaced by its text (or by
        /// its href when empty), every href is recorded in disabledLinks, and any remaining URL
        /// text becomes "[LINK DISABLED]". Returns true only if the body had at least one anchor
        /// with an href; otherwise the body is left unchanged.
        /// </summary>
        private bool DisableLinksInEmail(ref string emailBody)
        {
            try
            {
                // Load the email content into HtmlDocument
                var doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(emailBody ?? string.Empty);

                // Find all <a> tags with href attributes
                var nodes = doc.DocumentNode.SelectNodes("//a[@href]");
                int nodeCount = nodes?.Count ?? 0;

                if (nodes != null && nodeCount > 0)
                {
                    // The loop walks a copy of the node list because each replacement changes the
                    // document tree.
                    foreach (var node in nodes.ToList())
                    {
                        string href = node.GetAttributeValue("href", string.Empty);

                        if (!string.IsNullOrEmpty(href))
                        {
                            if (!disabledLinks.ContainsKey(href))
                            {
                                disabledLinks[href] = href;
                            }

                            string linkText = node.InnerText.Trim();
                            if (string.IsNullOrEmpty(linkText))
                            {
                                linkText = href;
                            }

                            // Replace <a> tag with plain text
                            var parent = node.ParentNode;
                            parent?.ReplaceChild(doc.CreateTextNode(linkText), node);
                        }
                    }

                    // Additional regex-based cleanup of <a> and URLs
                    emailBody = Regex.Replace(doc.DocumentNode.OuterHtml, "<a\\s+[^>]*>", "", RegexOptions.IgnoreCase);
                    // This replacement also rewrites URLs left in other attributes, such as image
                    // sources, and in the link text that replaced the anchors.
                    emailBody = Regex.Replace(emailBody, @"(https?://[^\s""'<>]+|www\.[^\s""'<>]+)", "[LINK DISABLED]", RegexOptions.IgnoreCase);
                    // Whitespace is collapsed across the whole document, including inside pre
                    // blocks.
                    emailBody = Regex.Replace(emailBody, @"\s+", " ").Trim();

                    // Parsing again and serializing gives back well-formed HTML after the regex
                    // edits.
                    doc.LoadHtml(emailBody);

                    emailBody = doc.DocumentNode.OuterHtml;

                    return true;
                }

                return false;
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("An error occurred while disabling links: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }


        private bool IsLinkDisabled(HtmlNode link)
        {
            return link.GetAttributeValue("href", string.Empty) == "#" && !link.HasAttributes;
        }

        // Method to close the warning form
        private void CloseWarningForm()
        {
            if (urlForm != null && !urlForm.IsDisposed)
            {
                if (urlForm.InvokeRequired)
                {
                    urlForm.Invoke(new System.Action(() => {
                        urlForm.Close();
                        urlForm.Dispose();
                    }));
                }
                else
                {
                    urlForm.Close();
                    urlForm.Dispose();
                }
            }
        }


        private partial class UrlInfo
        {
            /// <summary>
            /// The list box shows the raw URL through this override.
            /// </summary>
            public override string ToString()
            {
                return Url;
            }
        }
        private class UrlInfoComparer
        {
            /// <summary>
            /// Two nulls are equal and a single null is not; otherwise all three fields must match.
            /// </summary>
            public bool Equals(UrlInfo x, UrlInfo y)
            {
                if (x == null || y == null) return x == y;
                return x.Url == y.Url && x.VisibleText == y.VisibleText && x.HasMismatch == y.HasMismatch;
            }

            public int GetHashCode(UrlInfo obj)
            {
                return (obj?.Url?.GetHashCode() ?? 0) ^ (obj?.VisibleText?.GetHashCode() ?? 0) ^ obj?.HasMismatch.GetHashCode() ?? 0;
            }
        }
        /// <summary>
        /// Builds and shows the URL verification window for the given links. It returns early
        /// without a valid license, closes the window when the selected email was already disabled
        /// and has no links left, and replaces any window that is still open. An empty list that
        /// passes these checks still opens a window with an empty list.
        /// </summary>
        private void DisplayUrlForm(List<UrlInfo> urls)
        {
            if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid()) return;

            // Get the selected email and check if it's already been disabled
            var currentEmail = GetSelectedEmail();
            // An unreadable selection maps to the empty id, which then acts as a single shared key
            // in disabledEmailIds.
            string emailId = currentEmail?.EntryID ?? string.Empty;

            if (disabledEmailIds.ContainsKey(emailId) && !urls.Any())
            {
                this.CloseUrlForm();
                return;
            }
            // Disable button clicked
            if (!urls.Any() && disabledLinks.Count > 0 && !disabledEmailIds.ContainsKey(emailId))
            {
                this.CloseUrlForm();
                return;
            }
            if (isUrlFormOpen && urlForm != null)
            {
                CloseUrlForm();
            }

            try
            {
                // Create and set up the URL form
                urlForm = new Form
                {
                    Text = "URL Verification",
                    Width = 1650,
                    Height = 640,
                    AutoSize = false,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterScreen,
                    BackColor = Color.White,
                    Padding = new Padding(10)
                };

                // Handle disposal when the form closes
                urlForm.FormClosed += (s, e) => {
                    if (urlForm != null)
                    {
                        urlForm.Dispose(); // Explicitly dispose the form
                    }

                    isUrlFormOpen = false;
                    urlForm = null;
                };

                // Six rows: title, list, details caption, details box, mismatch warning and help
                // text; the list and text rows span both columns.
                TableLayoutPanel mainPanel = new TableLayoutPanel
                {
                    ColumnCount = 2,
                    RowCount = 6,
                    Dock = DockStyle.Fill,
                    AutoSize = true
                };

                // Header Label
                Label titleLabel = new Label
                {
                    Text = "Warning: The following URLs are in the email:",
                    AutoSize = true,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    ForeColor = Color.DarkRed,
                    Dock = DockStyle.Fill
                };

                // URL List Box
                ListBox urlListBox = new ListBox
                {
                    Height = 220,
                    Dock = DockStyle.Fill,
                    Font = new Font("Arial", 10)
                };
                if (urls.Any())
                {
                    foreach (var url in urls)
                    {
                        urlListBox.Items.Add(url);
                    }
                    // The first URL is preselected so the Preview button starts enabled.
                    if (urlListBox.Items.Count > 0)
                    {
                        urlListBox.SelectedIndex = 0;
                        urlListBox.Focus();

                    }
                }

                urlListBox.DisplayMember = "Url";

                // Details Label
                Label detailsLabel = new Label
                {
                    Text = "Selected URL Details:",
                    AutoSize = true,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    ForeColor = Color.DarkBlue,
                    Dock = DockStyle.Fill
                };

                TextBox selectedUrlTextBox = new TextBox
                {
                    Text = "",
                    ReadOnly = true,
                    Multiline = true,
                    Height = 140,
                    WordWrap = true,
                    ScrollBars = ScrollBars.Vertical,
                    Font = new Font("Arial", 10),
                    Dock = DockStyle.Fill
                };

                Label mismatchWarningLabel = new Label
                {
                    Text = "",
                    AutoSize = true,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    ForeColor = Color.Red,
                    Dock = DockStyle.Fill,
                    Visible = false
                };

                // Event for URL selection
                urlListBox.SelectedIndexChanged += (s, e) =>
                {
                    // Fills the details box and shows the mismatch warning only for links whose
                    // text and target differ.
                    if (urlListBox.SelectedItem is UrlInfo selected)
                    {
                        selectedUrlTextBox.Text = $"**URL:** {selected.Url}\r\n**Visible Text:** {selected.VisibleText}";
                        mismatchWarningLabel.Text = selected.HasMismatch ? "Warning: The URL differs from the embedded link. It could indicate a phishing attempt. Proceed with caution!" : "";
                        mismatchWarningLabel.Visible = selected.HasMismatch;

                    }
                };

                mainPanel.Controls.Add(titleLabel, 0, 0);
                mainPanel.Controls.Add(urlListBox, 0, 1);
                mainPanel.SetColumnSpan(urlListBox, 2);
                mainPanel.Controls.Add(detailsLabel, 0, 2);
                mainPanel.Controls.Add(selectedUrlTextBox, 0, 3);
                mainPanel.SetColumnSpan(selectedUrlTextBox, 2);
                mainPanel.Controls.Add(mismatchWarningLabel, 0, 4);
                mainPanel.SetColumnSpan(mismatchWarningLabel, 2);
                mainPanel.Controls.Add(new Label
                {
                    Text = "Verify the Website: Paste the selected URL into a browser, and confirm it is safe. If not, disable the links or delete the email.",
                    AutoSize = true,
                    Font = new Font("Arial", 9, FontStyle.Italic)
                }, 0, 5);
                // The help label was the last control added, so it is the one given the two-column
                // span.
                mainPanel.SetColumnSpan(mainPanel.Controls[mainPanel.Controls.Count - 1], 2);

                // Buttons Panel and Styling
                FlowLayoutPanel buttonsPanel = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown,
                    Dock = DockStyle.Right,
                    AutoSize = true,
                    Padding = new Padding(5, 50, 5, 50)
                };

                Button previewButton = new Button
                {
                    Text = "Preview",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40),
                    Enabled = urlListBox.SelectedItem != null
                };

                // When "Preview" button is clicked
                previewButton.Click += async (s, e) =>
                {
                    // A mismatched link needs an explicit Yes before any page is fetched.
                    if (urlListBox.SelectedItem is UrlInfo selectedUrlInfo)
                    {
                        // Check if the visible link is different from the actual URL
                        if (selectedUrlInfo.HasMismatch)
                        {
                            // Show warning and ask user if they want to continue
                            var warningResult = MessageBox.Show(
                                "Potential phishing detected. Are you sure you want to proceed with the preview?",
                                "Phishing Warning",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            if (warningResult != DialogResult.Yes)
                                return; // Exit if the user doesn't proceed
                        }

                        // Show the screenshot of the link
                        await ShowLinkScreenshot(selectedUrlInfo.Url, urlForm);
                    }
                };

                // Enable the Preview button when a URL is selected
                urlListBox.SelectedIndexChanged += (s, e) =>
                {
                    previewButton.Enabled = urlListBox.SelectedItem is UrlInfo;
                };

                Button aiCheckButton = new Button
                {
                    Text = "AI Check",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40)
                };

                // AI Check button click event
                aiCheckButton.Click += async (s, e) =>
                {
                    if (urlListBox.SelectedItem is UrlInfo selectedUrlInfo)
                    {
                        // Check if API key is saved, if not prompt once
                        if (string.IsNullOrWhiteSpace(OutlookProtection.Properties.Settings.Default.VirusTotalApiKey))
                        {
                            string userInput = Microsoft.VisualBasic.Interaction.InputBox(
                                "Enter your VirusTotal API key (get free at: https://www.virustotal.com/gui/my-apikey)",
                                "VirusTotal API Key Required",
                                "",
                                -1, -1);

                            if (!string.IsNullOrWhiteSpace(userInput))
                            {
                                // SAVE TO SETTINGS
                                OutlookProtection.Properties.Settings.Default.VirusTotalApiKey = userInput.Trim();
                                OutlookProtection.Properties.Settings.Default.Save();
                                OutlookProtection.Properties.Settings.Default.Reload(); // Forces reload from disk

                                MessageBox.Show("API key saved successfully!\nYou won't be prompted again unless you clear the settings.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                // If they cancel or enter empty, just continue without VT (privacy check)
                                MessageBox.Show("No key entered. Scanning will use local checks only.", "Local Mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }

                        // Show loading indicator
                        Form loadingForm = new Form
                        {
                            Text = "AI Check Running...",
                            Width = 900,
                            Height = 350,
                            StartPosition = FormStartPosition.CenterScreen,
                            FormBorderStyle = FormBorderStyle.FixedDialog,
                            ControlBox = false,
                            BackColor = Color.White
                        };

                        Label loadingLabel = new Label
                        {
                            Text = "Analyzing URL with AI...\r\nPlease wait.",
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Padding = new Padding(20),
                            Font = new Font("Segoe UI", 11, FontStyle.Bold)
                        };
                        loadingForm.Controls.Add(loadingLabel);
                        // The loading window is shown without blocking; it is closed and disposed
                        // in the finally block whatever the analysis does.
                        loadingForm.Show();

                        AiResult aiResult = null;
                        try
                        {
                            // Run the analysis on a background thread
                            aiResult = await Task.Run(() => AIManager.AnalyzeUrlAsync(selectedUrlInfo.Url));
                        }
                        catch (System.Exception ex)
                        {
                            // A failed analysis is shown as an Error result
                            aiResult = new AiResult { RiskScore = 0, RiskLabel = "Error", Details = ex.Message };
                        }
                        finally
                        {
                            loadingForm.Close(); loadingForm.Dispose();
                        }
                        // Only one result window exists at a time; an older one is closed before
                        // the new one is built.
                        if (aiResultForm != null && !aiResultForm.IsDisposed)
                        {
                            aiResultForm.Close();
                            aiResultForm.Dispose();
                        }

                        aiResultForm = new Form
                        {
                            Text = "AI Check Result",
                            Width = 1300,
                            Height = 600,
                            StartPosition = FormStartPosition.CenterScreen,
                            FormBorderStyle = FormBorderStyle.FixedDialog,
                            BackColor = Color.White
                        };

                        // Main panel with padding
                        Panel resultPanel = new Panel
                        {
                            Dock = DockStyle.Fill,
                            Padding = new Padding(20),
                            BackColor = Color.White
                        };

                        // URL Display
                        TextBox urlDisplay = new TextBox
                        {
                            Text = selectedUrlInfo.Url,
                            Multiline = true,
                            WordWrap = true,
                            ReadOnly = true,
                            Height = 100,
                            ScrollBars = ScrollBars.Vertical,
                            Font = new Font("Segoe UI", 11),
                            Dock = DockStyle.Top,
                            Margin = new Padding(0, 0, 0, 15)
                        };

                        // Result Display (RichTextBox for color)
                        RichTextBox resultDisplay = new RichTextBox
                        {
                            Dock = DockStyle.Fill,
                            ReadOnly = true,
                            Font = new Font("Segoe UI", 11),
                            BorderStyle = BorderStyle.None,
                            BackColor = Color.White
                        };

                        // Build result text
                        resultDisplay.AppendText("AI Check Result for URL:\r\n\r\n");

                        // Risk – Bold + Colored
                        resultDisplay.AppendText("► Risk: ");
                        // Text appended after SelectionColor and SelectionFont are set takes that
                        // style, so each value is styled by setting the selection first and reset
                        // to black and regular afterwards.
                        if (aiResult.RiskLabel == "PHISHING" || aiResult.RiskLabel == "SUSPICIOUS")
                        {
                            resultDisplay.SelectionColor = Color.Red;
                            resultDisplay.SelectionFont = new Font(resultDisplay.Font, FontStyle.Bold);
                        }
                        else if (aiResult.RiskLabel == "SAFE")
                        {
                            resultDisplay.SelectionColor = Color.Green;
                            resultDisplay.SelectionFont = new Font(resultDisplay.Font, FontStyle.Bold);
                        }
                        resultDisplay.AppendText(aiResult.RiskLabel + "\r\n");
                        resultDisplay.SelectionColor = Color.Black;
                        resultDisplay.SelectionFont = resultDisplay.Font;

                        // Score – Bold + Colored (red for high risk, green for low risk)
                        resultDisplay.AppendText("► Score: ");
                        // Scores of 50 or more are red and 20 or less green; 21 to 49 keep the
                        // black set after the risk label.
                        if (aiResult.RiskScore >= 50)
                            resultDisplay.SelectionColor = Color.Red;
                        else if (aiResult.RiskScore <= 20)
                            resultDisplay.SelectionColor = Color.Green;

                        resultDisplay.SelectionFont = new Font(resultDisplay.Font, FontStyle.Bold);
                        resultDisplay.AppendText(aiResult.RiskScore + "/100\r\n");
                        resultDisplay.SelectionColor = Color.Black;
                        resultDisplay.SelectionFont = resultDisplay.Font;

                        // Details – Normal, with optional bold/red for phishing warning
                        resultDisplay.AppendText($"► Details: {aiResult.Details}\r\n\r\n");

                        // The red warning appears for a PHISHING label or any score of 80 or more,
                        // so a SUSPICIOUS result scoring 85 also gets it.
                        if (aiResult.RiskLabel == "PHISHING" || aiResult.RiskScore >= 80)
                        {
                            resultDisplay.SelectionColor = Color.Red;
                            resultDisplay.SelectionFont = new Font(resultDisplay.Font, FontStyle.Bold);
                            resultDisplay.AppendText("Warning: This link appears risky. Consider deleting the email or disabling the links.\r\n");
                        }

                        // The note is added whenever Details does not mention the service by name,
                        // including when Details is null.
                        if (!(aiResult.Details?.IndexOf("VirusTotal", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            resultDisplay.SelectionColor = Color.OrangeRed;
                            resultDisplay.SelectionFont = new Font(resultDisplay.Font, FontStyle.Bold);
                            resultDisplay.AppendText("\r\nNote: VirusTotal unavailable — local checks only.");
                        }

                        // Reset to default for any trailing text
                        resultDisplay.SelectionColor = Color.Black;
                        resultDisplay.SelectionFont = resultDisplay.Font;



                        // Add controls
                        resultPanel.Controls.Add(resultDisplay);
                        resultPanel.Controls.Add(urlDisplay);

                        aiResultForm.Controls.Add(resultPanel);
                        aiResultForm.Show();
                    }
                };
                Button disableButton = new Button
                {
                    Text = "Disable",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40)
                };

                // Strips the links from the selected email and saves it; if links can still be
                // extracted, the plain-text body's URLs are replaced too and the email is saved
                // again. The finally block reopens the form when links remain.
                disableButton.Click += (s, e) =>
                {
                    try
                    {
                        Outlook.MailItem selectedEmail = GetSelectedEmail();
                        if (selectedEmail != null)
                        {
                            // The form is closed before the email is edited; its FormClosed
                            // handler clears urlForm, so the later refresh builds a new window.
                            urlForm.Close();
                            string emailBody = selectedEmail.HTMLBody;

                            // This method will modify the emailBody by disabling links
                            bool linksDisabled = DisableLinksInEmail(ref emailBody);

                            if (linksDisabled)
                            {
                                selectedEmail.HTMLBody = emailBody;
                                selectedEmail.Save();

                                // Bring Outlook to front
                                Outlook.Explorer explorer = Application.ActiveExplorer();
                                explorer.Activate();

                                // emailId was captured when the form was built, so the mark goes
                                // to the email that was selected at that time.
                                disabledEmailIds[emailId] = true;

                                if (ExtractHyperlinksWithCriteria(selectedEmail).Any())
                                {
                                    // Disable plain text URLs
                                    selectedEmail.Body = Regex.Replace(
                                        selectedEmail.Body,
                                        @"(https?://\S+|www\.\S+)",
                                        "[LINK DISABLED]",
                                        RegexOptions.IgnoreCase
                                    );

                                    selectedEmail.Save();

                                    // Bring Outlook to front again
                                    explorer.Activate();
                                }

                            }
                        }
                        else
                        {
                            System.Windows.Forms.MessageBox.Show("No email is currently selected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show("Error occurred while disabling links: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // Runs even after an error; when no links remain, no form is shown again.
                        Outlook.MailItem selectedEmail = GetSelectedEmail();
                        if (selectedEmail != null)
                        {
                            var extractedUrls = ExtractHyperlinksWithCriteria(selectedEmail);

                            // If there are any suspicious URLs, show the form
                            if (extractedUrls.Any())
                            {
                                DisplayUrlForm(extractedUrls);
                            }
                        }
                    }
                };

                // Delete Button
                Button deleteButton = new Button
                {
                    Text = "Delete",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40)
                };
                // Deletes only after a Yes in the confirmation box; the form is closed after
                // deleting, and with No both email and form stay.
                deleteButton.Click += (s, e) =>
                {
                    Outlook.MailItem selectedEmail = GetSelectedEmail();
                    if (selectedEmail != null)
                    {
                        var confirmResult = System.Windows.Forms.MessageBox.Show("Are you sure you want to delete this email?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (confirmResult == DialogResult.Yes)
                        {
                            selectedEmail.Delete();
                            urlForm.Close();
                        }
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("No email is currently selected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };
                // Adding buttons to panel
                buttonsPanel.Controls.Add(previewButton);
                buttonsPanel.Controls.Add(aiCheckButton);
                buttonsPanel.Controls.Add(disableButton);
                buttonsPanel.Controls.Add(deleteButton);

                // Add panels to form
                urlForm.Controls.Add(mainPanel);
                urlForm.Controls.Add(buttonsPanel);

                isUrlFormOpen = true;
                try
                {
                    urlForm.Show();
                }
                catch (System.Exception)
                {
                    // Reset the state if showing fails
                    isUrlFormOpen = false;
                    urlForm = null;
                }
            }
            catch (System.Exception)
            {
                // Reset the state for any other exception
                isUrlFormOpen = false;
                urlForm = null;
            }
        }

        /// <summary>
        /// Reads one value under HKEY_CURRENT_USER\Software\OutlookProtection; a missing key, a
        /// missing value or a non-string value returns null, as does any registry error.
        /// </summary>
        private static string GetRegistryValue(string keyName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\OutlookProtection"))
                {
                    return key?.GetValue(keyName) as string;
                }
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it on first use; a write failure shows a message
        /// box instead of throwing.
        /// </summary>
        private static void SetRegistryValue(string keyName, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\OutlookProtection"))
                {
                    key.SetValue(keyName, value);
                }
            }
            catch (System.Exception)
            {
                System.Windows.Forms.MessageBox.Show("Failed to save API key to Registry. Check permissions.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Extract links from the email content
        private List<string> ExtractLinksFromEmailContent(string emailBody)
        {
            List<string> links = new List<string>();
            try
            {
                string pattern = "href\\s*=\\s*\"([^\"]*)\"";
                foreach (Match match in Regex.Matches(emailBody, pattern, RegexOptions.IgnoreCase))
                {
                    if (match.Groups.Count > 1)
                    {
                        string link = match.Groups[1].Value.Trim();
                        if (!string.IsNullOrEmpty(link) && !link.Contains("@"))
                        {
                            links.Add(link);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error extracting links: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return links;
        }
        /// <summary>
        /// Returns the first selected item if it is a mail item, otherwise null; unlike
        /// GetSelectedMailItem it reports errors in a message box.
        /// </summary>
        private Outlook.MailItem GetSelectedEmail()
        {
            try
            {
                Outlook.Application outlookApp = new Outlook.Application();
                Outlook.Explorer explorer = outlookApp.ActiveExplorer();
                if (explorer.Selection.Count > 0)
                {
                    Outlook.MailItem selectedEmail = explorer.Selection[1] as Outlook.MailItem;
                    if (selectedEmail != null)
                    {
                        return selectedEmail;
                    }
                }
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error retrieving selected email: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return null;
        }


        /// <summary>
        /// Keeps only scheme and host, so port, path and query are dropped; text that is not an
        /// absolute URI is returned unchanged.
        /// </summary>
        private string ExtractWebsite(string url)
        {
            try
            {
                System.Uri uri = new System.Uri(url);
                return uri.Scheme + "://" + uri.Host;
            }
            catch
            {
                return url;
            }
        }

        // Method to confirm that the selected URL has been disabled
        private void DisableUrl(string url)
        {
            System.Windows.Forms.MessageBox.Show("The URL has been disabled.");
        }

        /// <summary>
        /// Shows a screenshot of a link in its own window. A newer preview cancels the previous one
        /// through the shared token source; the URL is first checked for a single redirect to
        /// another host, and the user chooses whether to capture the original or the final address.
        /// </summary>
        private async Task ShowLinkScreenshot(string url, Form urlVerificationForm)
        {
            // Without any network interface up, no window is created and nothing is fetched.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show("You appear to be offline. Screenshot cannot be created.", "Network Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Create or reset cancellation token
            if (screenshotCancellationTokenSource != null)
            {
                screenshotCancellationTokenSource.Cancel();
                screenshotCancellationTokenSource.Dispose();
            }
            // The token source lives in a field so the next preview, or closing the URL form, can
            // cancel this capture.
            screenshotCancellationTokenSource = new CancellationTokenSource();

            // Create a new form to display the screenshot
            Form screenshotForm = new Form
            {
                Text = "Screenshot Preview",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.White,
                Padding = new Padding(10)
            };

            Label previewLoadingLabel = new Label
            {
                Text = "Loading screenshot, please wait...",
                AutoSize = true,
                Font = new Font("Arial", 12, FontStyle.Italic),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };
            screenshotForm.Controls.Add(previewLoadingLabel);

            // Show loading form instantly
            screenshotForm.Show();

            // Closing the URL verification form also closes the preview and cancels the capture
            if (urlVerificationForm != null)
            {
                // Closing the URL verification window closes this preview and cancels its token.
                urlVerificationForm.FormClosed += (sender, e) =>
                {
                    if (!screenshotForm.IsDisposed)
                    {
                        screenshotForm.Invoke(new System.Action(() =>
                        {
                            screenshotForm.Close();
                        }));
                    }

                    if (this.screenshotCancellationTokenSource != null)
                    {
                        this.screenshotCancellationTokenSource.Cancel();
                    }
                };
            }

            // Show form and ensure it stays on top
            screenshotForm.Show();
            screenshotForm.TopMost = true;

            // --- Redirect check (async) ---
            try
            {
                string finalUrl = await CheckForRedirectAsync(url);
                if (!string.IsNullOrEmpty(finalUrl))
                {
                    string originalDomain = GetMainDomain(url);
                    string finalDomain = GetMainDomain(finalUrl);
                    if (originalDomain != finalDomain)
                    {
                        // When the preview was cancelled meanwhile, both windows are closed
                        // instead of asking the user.
                        if (screenshotCancellationTokenSource.Token.IsCancellationRequested)
                        {
                            screenshotForm.Invoke(new MethodInvoker(() => screenshotForm.Close()));
                            urlVerificationForm?.Invoke(new MethodInvoker(() => urlVerificationForm.Close()));
                            return;
                        }

                        if (MessageBox.Show(
                                $"Warning: The URL redirects to a different address.\n\nOriginal: {url}\nFinal: {finalUrl}\n\nDo you still want to proceed?",
                                "Redirect Warning",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning) != DialogResult.Yes)
                        {
                             // Keep the original URL
                        }
                        else
                        {
                            // Only a Yes switches the capture to the redirect target; any other
                            // answer keeps the original URL.
                            url = finalUrl;
                        }
                    }
                }
            }
            catch
            {
                // Ignore redirect check failures — still show screenshot
            }

            // --- Screenshot capture ---
            try
            {
                var helper = new ScreenshotHelper();
                byte[] screenshotData = await helper.CaptureScreenshotAsync(
                                             url,
                                             screenshotCancellationTokenSource.Token);

                // A null result means the helper already warned the user, so the loading window is
                // just closed.
                if (screenshotData == null)
                {
                    if (!screenshotForm.IsDisposed)
                        screenshotForm.Invoke(new System.Action(() => screenshotForm.Close()));
                    return;
                }

                // Final UI swap
                screenshotForm.Invoke(new System.Action(() =>
                {
                    if (!screenshotForm.IsDisposed)
                    {
                        // The loading label is swapped for the image on the window's own thread.
                        screenshotForm.Controls.Clear();

                        // The stream stays open: the image reads from it for as long as it is shown
                        var ms = new MemoryStream(screenshotData);
                        Image image = Image.FromStream(ms);

                        PictureBox pictureBox = new PictureBox
                        {
                            Image = image,
                            SizeMode = PictureBoxSizeMode.AutoSize,
                            Dock = DockStyle.Fill
                        };

                        screenshotForm.Controls.Add(pictureBox);
                        screenshotForm.AutoSize = true;
                    }
                }));
            }
            catch (OperationCanceledException)
            {
                if (!screenshotForm.IsDisposed)
                    screenshotForm.Invoke(new System.Action(() => screenshotForm.Close()));
            }
            catch (System.Exception ex)
            {
                screenshotForm.Invoke(new System.Action(() =>
                {
                    if (!screenshotForm.IsDisposed)
                    {
                        screenshotForm.Controls.Clear();
                        screenshotForm.Controls.Add(new Label
                        {
                            Text = $"Failed to load screenshot: {ex.Message}",
                            AutoSize = true,
                            Font = new Font("Arial", 12, FontStyle.Bold),
                            ForeColor = Color.Red,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Dock = DockStyle.Fill
                        });
                        screenshotForm.AutoSize = true;
                    }
                }));
            }
            finally
            {
                // A window left without controls is closed in any case.
                if (!screenshotForm.IsDisposed && screenshotForm.Controls.Count == 0)
                {
                    screenshotForm.Invoke(new System.Action(() => screenshotForm.Close()));
                }
            }
        }



        private string GetMainDomain(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string host = uri.Host.ToLowerInvariant();

                if (host.StartsWith("www.")) host = host.Substring(4);

                return host;
            }
            catch (System.Exception)
            {
                return url;
            }
        }
        /// <summary>
        /// Sends one HEAD request without following redirects. A 3xx answer with a Location header
        /// returns that target, with relative targets resolved against the original URL; any other
        /// answer or error returns the original URL, so only the first hop is seen.
        /// </summary>
        private async Task<string> CheckForRedirectAsync(string url)
        {
            try
            {
                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false
                };

                using (var client = new System.Net.Http.HttpClient(handler))
                {
                    var response = await client.SendAsync(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, url));

                    if (response.StatusCode >= System.Net.HttpStatusCode.MultipleChoices &&
                        response.StatusCode < System.Net.HttpStatusCode.BadRequest &&
                        response.Headers.Location != null)
                    {
                        return response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location.ToString()
                            : new Uri(new Uri(url), response.Headers.Location).ToString();
                    }
                }
            }
            catch (System.Exception)
            {
                // Ignore redirect check failures
            }

            return url; // If no redirect, return original
        }

        /// <summary>
        /// Returns the cached Chromium executable if it exists, otherwise downloads the archive
        /// into the user's local app data folder, removes any earlier extracted folder, extracts
        /// and deletes the archive. The old folder is removed first because
        /// ZipFile.ExtractToDirectory fails when files already exist.
        /// </summary>
        private async static Task<string> DownloadAndExtractChromiumAsync()
        {
            string chromeZipUrl = "https://storage.googleapis.com/chromium-browser-snapshots/Win_x64/1095492/chrome-win.zip";
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookProtection", "chromium");
            string zipPath = Path.Combine(basePath, "chrome.zip");
            string exePath = Path.Combine(basePath, "chrome-win", "chrome.exe");

            if (File.Exists(exePath)) return exePath;

            Directory.CreateDirectory(basePath);

            using (var client = new System.Net.Http.HttpClient())
            {
                var data = await client.GetByteArrayAsync(chromeZipUrl);
                File.WriteAllBytes(zipPath, data);
            }

            if (Directory.Exists(Path.Combine(basePath, "chrome-win")))
                Directory.Delete(Path.Combine(basePath, "chrome-win"), true);

            ZipFile.ExtractToDirectory(zipPath, basePath);
            File.Delete(zipPath);

            return exePath;
        }

        private void InternalStartup()
        {
            // Registers the startup and shutdown handlers with the add-in's events.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        public partial class ScreenshotHelper
        {
            /// <summary>
            /// Runs once, before ScreenshotHelper is first used: it creates the log folder and adds
            /// a listener so Debug output is written to screenshot.log, flushed after every write.
            /// </summary>
            static ScreenshotHelper()
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OutlookProtection");
                logFilePath = Path.Combine(logDir, "screenshot.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));

                var listener = new TextWriterTraceListener(logFilePath);
                Debug.Listeners.Add(listener);
                Debug.AutoFlush = true;
            }
            /// <summary>
            /// Returns PNG bytes of the page's first 1200x800 viewport, or null after showing a
            /// warning. One headless browser is shared by all calls and kept open between them;
            /// each capture opens and closes its own tab.
            /// </summary>
            public async Task<byte[]> CaptureScreenshotAsync(string url, CancellationToken cancellationToken)
            {
                try
                {
                    // Download/Install Chromium if needed
                    chromeExePath = await DownloadAndExtractChromiumAsync();

                    if (!File.Exists(chromeExePath))
                        throw new FileNotFoundException("Chromium executable not found at: " + chromeExePath);

                    // 1. Check if existing browser is alive
                    IBrowser browser = null;
                    bool needsNewBrowser = false;
                    IBrowser toClose = null;

                    // The lock only decides whether the shared browser is usable; closing and
                    // launching happen outside it because await is not allowed inside a lock.
                    lock (_browserLock)
                    {
                        if (_browser == null || !_browser.IsConnected)
                        {
                            needsNewBrowser = true;
                            if (_browser != null)
                            {
                                toClose = _browser;
                                _browser = null;
                            }
                        }
                        else
                        {
                            browser = _browser;
                        }
                    }

                    // 2. Close dead browser if needed (outside lock)
                    if (needsNewBrowser && toClose != null)
                    {
                        try { await toClose.CloseAsync(); } catch { }
                    }

                    // 3. Launch new browser if needed (outside lock)
                    if (needsNewBrowser)
                    {
                        try
                        {
                            var launchOptions = new LaunchOptions
                            {
                                Headless = true,
                                ExecutablePath = chromeExePath,
                                AcceptInsecureCerts = false,
                                Args = new[]
                                {
                                "--disable-extensions",
                                "--disable-background-networking",
                                "--disable-sync",
                                "--disable-default-apps",
                                "--disable-translate"
                                }
                            };

                            browser = await Puppeteer.LaunchAsync(launchOptions);
                        }
                        catch (System.Exception)
                        {
                            throw; // No fallback
                        }

                        IBrowser launched = browser;
                        // If another preview installed a connected browser while this one was
                        // launching, that browser is kept and the one just launched is closed.
                        lock (_browserLock)
                        {
                            // Another preview may have launched one meanwhile: keep that one
                            if (_browser != null && _browser.IsConnected) browser = _browser;
                            _browser = browser;
                        }
                        if (browser != launched) { try { await launched.CloseAsync(); } catch { } }
                    }

                    // 4. Use the browser instance
                    //    We do NOT close it here. It stays open for the next call.
                    var page = await browser.NewPageAsync();
                    try
                    {
                        // Scripts are off, so the screenshot shows the page as served, without
                        // script changes.
                        await page.SetJavaScriptEnabledAsync(false);
                        await page.SetBypassCSPAsync(true);
                        await page.SetViewportAsync(new ViewPortOptions { Width = 1200, Height = 800 });

                        // Navigation waits only for DOMContentLoaded, for up to 10 seconds.
                        await page.GoToAsync(url, new NavigationOptions
                        {
                            WaitUntil = new[] { WaitUntilNavigation.DOMContentLoaded },
                            Timeout = 10000
                        });

                        // The cancellation token is observed only by this delay; cancelling during
                        // it also lands in the general catch, so the caller gets null rather than
                        // an exception.
                        await Task.Delay(500, cancellationToken);

                        var screenshot = await page.ScreenshotDataAsync(new ScreenshotOptions { FullPage = false });

                        return screenshot;
                    }
                    finally
                    {
                        // The page is closed even when navigation or capture fails; the browser
                        // stays for the next call.
                        await page.CloseAsync(); // Only close the page (tab), not the browser.
                    }
                }
                catch (PuppeteerException ex) when (ex.Message.Contains("ERR_CERT"))
                {
                    ShowPhishingWarning(url, ex.Message);
                    return null;
                }
                catch (System.Exception ex)
                {
                    ShowPhishingWarning(url, ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Same caching as the enclosing class's downloader but for the 64-bit package and its
            /// own folder name; both use the same base folder.
            /// </summary>
            private static async Task<string> DownloadAndExtractChromiumAsync()
            {
                string chromeZipUrl = "https://storage.googleapis.com/chrome-for-testing-public/121.0.6167.85/win64/chrome-win64.zip";
                string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookProtection", "chromium");
                string zipPath = Path.Combine(basePath, "chrome.zip");
                string exePath = Path.Combine(basePath, "chrome-win64", "chrome.exe");

                if (File.Exists(exePath)) return exePath;
                Directory.CreateDirectory(basePath);

                using (var client = new HttpClient())
                {
                    var data = await client.GetByteArrayAsync(chromeZipUrl);
                    File.WriteAllBytes(zipPath, data);
                }

                if (Directory.Exists(Path.Combine(basePath, "chrome-win64")))
                    Directory.Delete(Path.Combine(basePath, "chrome-win64"), true);

                ZipFile.ExtractToDirectory(zipPath, basePath);
                File.Delete(zipPath);
                return exePath;
            }

            /// <summary>
            /// Shows the URL and the failure text in a warning message box; the screenshot is not
            /// retried.
            /// </summary>
            private void ShowPhishingWarning(string url, string reason)
            {
                MessageBox.Show(
                    $"⚠️ The link:\n\n{url}\n\ntriggered a security warning:\n{reason}\n\n" +
                    "This link may be part of a phishing or malware attack.\n" +
                    "Screenshot is blocked. We recommend deleting this email.",
                    "Suspicious Link Detected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
            }

            /// <summary>
            /// Closes the shared browser and waits for it synchronously while holding the lock, so
            /// no capture can pick it up halfway.
            /// </summary>
            public static void DisposeBrowser()
            {
                lock (_browserLock)
                {
                    if (_browser != null)
                    {
                        _browser.CloseAsync().GetAwaiter().GetResult();
                        _browser = null;
                    }
                }
            }
        }
        public partial class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            /// <summary>
            /// Wraps a raw window handle so it can be passed as the owner of ShowDialog.
            /// </summary>
            public WindowWrapper(IntPtr handle)
            {
                _hwnd = handle;
            }

            public IntPtr Handle => _hwnd;
        }

        public class BralevoSecurityAlertForm : System.Windows.Forms.Form
        {
            /// <summary>
            /// Alert dialog whose title, banner color and message depend on the threat string from
            /// ProcessEmail.
            /// </summary>
            public BralevoSecurityAlertForm(string threatType)
            {
                SetupUI(threatType);
            }

            private void SetupUI(string threatType)
            {
                this.Text = "BralevoProtections";
                this.Width = 1350;  // Reduced width
                this.Height = 700;
                this.FormBorderStyle = FormBorderStyle.FixedDialog;
                this.StartPosition = FormStartPosition.CenterScreen;
                this.TopMost = true;
                this.BackColor = Color.White;

                var mainLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    RowCount = 3,
                    ColumnCount = 1
                };

                // Three rows: a 200 px banner, a message area filling the rest, and a 90 px button
                // strip.
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 200));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));

                this.Controls.Add(mainLayout);

                // --- 1. RED / ORANGE LOGO BANNER (200px) ---
                var logoBanner = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White
                };
                mainLayout.Controls.Add(logoBanner, 0, 0);

                var headerAlignTable = new TableLayoutPanel
                {
                    Dock = DockStyle.Top,
                    Height = 100,
                    ColumnCount = 3,
                    RowCount = 1
                };

                int logoWidth = 120;
                // Equal fixed columns on both sides keep the header text centred between the logo
                // and an empty spacer.
                headerAlignTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, logoWidth));
                headerAlignTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                headerAlignTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, logoWidth));

                logoBanner.Controls.Add(headerAlignTable);

                var logoPic = new PictureBox
                {
                    Image = OutlookProtection.Properties.Resources.BralevoLogo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(120, 120),
                    Margin = new Padding(20, 10, 0, 10)
                };
                headerAlignTable.Controls.Add(logoPic, 0, 0);

                var headerText = new Label
                {
                    Text = threatType == "CRITICAL" ? "CRITICAL SECURITY ALERT" : "SECURITY CAUTION",
                    Font = new Font("Segoe UI", 16, FontStyle.Bold),
                    ForeColor = Color.Maroon,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill
                };
                headerAlignTable.Controls.Add(headerText, 1, 0);

                var spacer = new Label { Dock = DockStyle.Fill };
                headerAlignTable.Controls.Add(spacer, 2, 0);

                // Orange banner
                var orangeBanner = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 70,
                    BackColor = (threatType == "CRITICAL") ? Color.FromArgb(180, 0, 0) : Color.FromArgb(204, 102, 0)
                };



                logoBanner.Controls.Add(orangeBanner);

                var companyLabel = new Label
                {
                    Text = "KORPROTECTIONS",
                    Font = new Font("Segoe UI", 14, FontStyle.Bold),
                    ForeColor = Color.White,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill
                };
                orangeBanner.Controls.Add(companyLabel);

                var contentPanel = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.White
                };
                mainLayout.Controls.Add(contentPanel, 0, 1);

                var message = new Label
                {
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.TopCenter,
                    Padding = new Padding(0, 50, 0, 0),
                    Font = new Font("Segoe UI", 12.5f)
                };

                // Only the five known levels set a message; any other string leaves the message
                // area empty.
                if (threatType == "CRITICAL")
                {
                    message.Text = "This email has been flagged for containing highly malicious elements.\n\n" +
                                   "Direct execution of scripts or external payloads was detected, which could compromise your system.\n\n" +
                                   "It is strongly recommended that you delete this email immediately.";
                }
                else if (threatType == "MACRO")
                {
                    message.Text = "Notice: Automated Macros Detected\n\n" +
                                   "This document contains standard VBA macros used for automation.\n\n" +
                                   "Macros are disabled by default for your safety. Do not 'Enable Content' unless you trust the sender.";
                }
                else if (threatType == "SUSPICIOUS_BODY")
                {
                    message.Text = "This email contains suspicious link patterns often associated with phishing.\n\n" +
                                   "The content may be designed to trick you into visiting a malicious website or revealing credentials.\n\n" +
                                   "Do not click any links or buttons unless you are 100% certain of the sender's identity.";
                }
                else if (threatType == "SUSPICIOUS_HTML")
                {
                    message.Text = "This email contains a potentially unsafe HTML attachment.\n\n" +
                                           "HTML files can be used to hide malicious scripts or fake login forms designed to steal your data.\n\n" +
                                           "Do not open this attachment unless you fully trust the sender. If in doubt, delete it.";
                }
                else if (threatType == "SUSPICIOUS_MACRO")
                {
                    message.Text = "CAUTION: High-Risk Macros\n\n" +
                                           "This document contains macros that may attempt to bypass security, send information, or run system commands.\n\n" +
                                           "Only open this if you were expecting this specific file from a verified source.";
                }

                contentPanel.Controls.Add(message);

                // --- 3. BOTTOM BUTTON ---
                var buttonPanel = new Panel
                {
                    Dock = DockStyle.Fill,

                };
                mainLayout.Controls.Add(buttonPanel, 0, 2);

                var okBtn = new Button
                {
                    Text = "I Understand",
                    Font = new Font("Segoe UI", 11, FontStyle.Bold),
                    Size = new Size(220, 48),
                    Location = new Point((this.Width / 2) - 110, 20)
                };
                okBtn.Click += (s, e) => this.Close();
                buttonPanel.Controls.Add(okBtn);
            }
        }
        private class NativeMethods { }
    }
}
