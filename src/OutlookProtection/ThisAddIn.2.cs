namespace OutlookProtection {
    using System;
    using System.Windows.Forms;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using System.IO;
    using System.IO.Compression;
    using SharpCompress.Archives;
    using SharpCompress.Archives.Rar;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;
    using System.Web;
    using HtmlAgilityPack;
    using iTextSharp.text.pdf;
    using PuppeteerSharp;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Drawing;
    using Microsoft.Win32;
    using System.Runtime.CompilerServices;
    using System.Net.Http;
    using Newtonsoft.Json;
    using static OutlookProtection.ThisAddIn;
    using System.Collections;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json.Linq;
    
    
    public partial class ThisAddIn
    {
        private partial class UrlInfo
        {
            public override string ToString()
            {
                return Url;
            }
            
        }

        private class UrlInfoComparer
        {
            public bool Equals(UrlInfo x, UrlInfo y)
            {
                if (x == null || y == null) return object.ReferenceEquals(x, y);

                return x.Url == y.Url &&
                       x.VisibleText == y.VisibleText &&
                       x.HasMismatch == y.HasMismatch;
            }

            public int GetHashCode(UrlInfo obj)
            {
                return (obj?.Url?.GetHashCode() ?? 0) ^ (obj?.VisibleText?.GetHashCode() ?? 0) ^ (obj?.HasMismatch.GetHashCode() ?? 0);
            }
        }

        private class NativeMethods
        {
        }

        private void ShowTrialStatus()
        {
            if (TrialManager.IsLicensed())
            {
                return;
            }
            
            if (!TrialManager.IsTrialValid())
            {
                MessageBox.Show("Your trial period has expired.\nPlease activate the product.",
                    "Trial Expired",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            else
            {
                string remainingTime = TrialManager.GetRemainingTrialTime();
                MessageBox.Show($"Trial version: {remainingTime} remaining.",
                    "Trial Status",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (!args.Name.StartsWith("PuppeteerSharp,"))
            {
                return null;
            }

            string resourceName = typeof(ThisAddIn).Assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("PuppeteerSharp.dll"));
            if (resourceName == null) return null;

            using (Stream stream = typeof(ThisAddIn).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;

                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return System.Reflection.Assembly.Load(assemblyData);
            }
        }
        
        protected override void OnStartup()
        {
            base.OnStartup();
        }
        
        #region VSTO 生成的代码

        /// <summary>
        /// 設計器支援所需的方法 - 不要使用代碼編輯器修改
        /// 此方法的內容。
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        protected override global::Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new Ribbon();
        }
        #endregion

        #region 事件處理
        private DateTime lastEventTime = DateTime.MinValue;
        private TimeSpan debounceInterval = TimeSpan.FromMilliseconds(500);
        private bool isSelectionChangeEnabled = true;
        private DateTime lastSelectionChangeTime = DateTime.MinValue;
        private const int DoubleClickThreshold = 500;
        
        private void Explorer_SelectionChange()
        {
            DateTime now = DateTime.Now;
            if ((now - lastSelectionChangeTime).TotalMilliseconds < 1000) return;
            lastSelectionChangeTime = now;

            System.Threading.Thread.Sleep(DoubleClickThreshold);
            System.Windows.Forms.Application.DoEvents();

            Outlook.Explorer explorer = null;
            Outlook.Selection selection = null;
            Outlook.MailItem selectedMail = null;
            try
            {
                explorer = this.Application.ActiveExplorer();
                if (explorer == null) return;

                selection = explorer.Selection;
                if (selection == null || selection.Count == 0) return;

                selectedMail = selection[1] as Outlook.MailItem;
                if (selectedMail == null) return;

                ProcessEmail(selectedMail);
            }
            catch (Exception)
            {
                // 靜默處理錯誤
            }
            finally
            {
                if (selectedMail != null) Marshal.ReleaseComObject(selectedMail);
                if (selection != null) Marshal.ReleaseComObject(selection);
                if (explorer != null) Marshal.ReleaseComObject(explorer);
            }
        }

        private void Inspectors_NewInspector(Outlook.Inspector inspector)
        {
            DateTime now = DateTime.Now;
            if (now - lastEventTime < TimeSpan.FromMilliseconds(2000))
            {
                return;
            }
            lastEventTime = now;

            if (inspector.CurrentItem is Outlook.MailItem)
            {
                OnEmailSelected();
            }
        }
        #endregion

        #region 郵件和附件處理
        
        private void StartContentCheck(Outlook.MailItem mailItem)
        {
            ProcessEmail(mailItem);
        }

        private object warningLock = new object();
        private DateTime lastSpamWarningTime = DateTime.MinValue;
        private DateTime lastVirusWarningTime = DateTime.MinValue;
        private DateTime lastProcessedTime = DateTime.MinValue;
        private DateTime lastUrlFormDisplayTime = DateTime.MinValue;
        private Dictionary<string, string> disabledLinks = new Dictionary<string, string>();
        private Dictionary<string, bool> disabledEmailIds = new Dictionary<string, bool>();
        private object missing = Type.Missing;

        private void ShowWarning(string message)
        {
            try
            {
                MessageBox.Show(
                    message,
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            catch (Exception)
            {
                // 靜默處理錯誤
            }
        }

        private void CloseWarningMessage()
        {
            isWarningMessageShown = false;
        }
        
        private void ProcessEmail(Outlook.MailItem mailItem)
        {
            if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid())
            {
                return;
            }

            if (isProcessing) return;
            if (isProcessingWarning) return;

            DateTime now = DateTime.Now;
            if ((now - lastProcessedTime).TotalMilliseconds < 1000)
            {
                return;
            }

            if ((now - lastSpamWarningTime).TotalMilliseconds < 2000 ||
                (now - lastVirusWarningTime).TotalMilliseconds < 2000)
            {
                return;
            }

            if (lastProcessedEmailId == mailItem.EntryID)
            {
                if ((now - lastProcessedTime).TotalMilliseconds < 1500)
                {
                    return;
                }
            }

            isProcessing = true;
            lastProcessedTime = now;

            Outlook.Explorer explorer = null;
            Outlook.Inspector inspector = null;

            try
            {
                // 1. 寄出郵件檢查
                try
                {
                    inspector = this.Application.ActiveInspector();
                    if (inspector != null)
                    {
                        object inspectorItem = null;
                        try { inspectorItem = inspector.CurrentItem; } catch { inspectorItem = null; }
                        if (inspectorItem is Outlook.MailItem inspectorMail && !inspectorMail.Sent)
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    explorer = this.Application.ActiveExplorer();
                    if (explorer != null)
                    {
                        object inlineItem = null;
                        try { inlineItem = explorer.ActiveInlineResponse; } catch { inlineItem = null; }
                        if (inlineItem is Outlook.MailItem inlineMail && !inlineMail.Sent)
                        {
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                }

                CloseUrlForm();

                if (!Ribbon.Instance.IsScriptEnabled())
                    return;

                var messageClass = mailItem.MessageClass ?? string.Empty;
                if (!mailItem.Sent) return;

                if (messageClass.StartsWith("IPM.Note.Reply", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("IPM.Note.ReplyAll", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.StartsWith("IPM.Note.Forward", StringComparison.OrdinalIgnoreCase) ||
                    messageClass.IndexOf(".Rply", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    messageClass.IndexOf(".Fwd", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }

                var attachmentWarningDisplayed = false;

                // === SPAM CHECK ===
                if ((mailItem.Subject?.IndexOf("SPAM", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (mailItem.Body?.IndexOf("SPAM", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    if ((DateTime.Now - lastSpamWarningTime).TotalMilliseconds >= 2000)
                    {
                        System.Threading.Thread.Sleep(100);
                        System.Windows.Forms.Application.DoEvents();

                        lock (warningLock)
                        {
                            isProcessingWarning = true;
                            IntPtr activeFormHandle = IntPtr.Zero;
                            if (Form.ActiveForm != null)
                                activeFormHandle = Form.ActiveForm.Handle;

                            System.Windows.Forms.IWin32Window ownerWindow = null;
                            if (activeFormHandle != IntPtr.Zero)
                            {
                                ownerWindow = Control.FromHandle(activeFormHandle);
                            }
                            MessageBox.Show(
                                ownerWindow,
                                "This email contains SPAM. It is highly recommended to delete it.",
                                "Warning",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);

                            System.Windows.Forms.Application.DoEvents();

                            lastSpamWarningTime = DateTime.Now;
                            isProcessingWarning = false;
                        }

                        hasDisplayedWarning = true;
                        attachmentWarningDisplayed = true;
                    }
                }

                // === ATTACHMENT CHECK ===
                bool scanLargeAttachments = Ribbon.Instance.IsScanLargeAttachmentsEnabled();
                bool scanOfficeFiles = Ribbon.Instance.IsScanOfficeFilesEnabled();
                bool scanVideoFiles = Ribbon.Instance.IsScanVideoFilesEnabled();
                bool scanOtherFiles = Ribbon.Instance.IsScanOtherFilesEnabled();

                foreach (Outlook.Attachment attachment in mailItem.Attachments)
                {
                    string ext = Path.GetExtension(attachment.FileName).ToLower();
                    bool isOffice = ext == ".docx" || ext == ".xlsx" || ext == ".pptx";
                    bool isVideo = ext == ".mp4" || ext == ".avi" || ext == ".mov";
                    bool isImage = IsImageAttachment(attachment.FileName);
                    bool isOther = !isOffice && !isVideo && !isImage;

                    if (attachment.Size > 2 * 1024 * 1024 && !scanLargeAttachments) continue;
                    if (isOffice && !scanOfficeFiles) continue;
                    if (isVideo && !scanVideoFiles) continue;
                    if (isOther && !scanOtherFiles) continue;

                    if (attachment.Size <= 5 * 1024 && !IsImageAttachment(attachment.FileName))
                    {
                        if ((DateTime.Now - lastVirusWarningTime).TotalMilliseconds >= 2000)
                        {
                            lock (warningLock)
                            {
                                isProcessingWarning = true;
                                ShowWarning($"Attached file '{attachment.FileName}' may contain a virus and should be deleted!");
                                lastVirusWarningTime = DateTime.Now;
                                isProcessingWarning = false;
                            }
                            hasDisplayedWarning = true;
                            attachmentWarningDisplayed = true;
                            return;
                        }
                    }

                    if (IsExecutableFile(attachment.FileName))
                    {
                        ShowWarning(
                            $"Attachment '{attachment.FileName}' is an executable and may be unsafe! Consider deleting it.");
                        hasDisplayedWarning = true;
                        attachmentWarningDisplayed = true;
                        return;
                    }

                    string tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(attachment.FileName));
                    attachment.SaveAsFile(tempFilePath);

                    try
                    {
                        if (IsCompressedAndContainsExecutable(tempFilePath))
                        {
                            ShowWarning($"The attached file '{attachment.FileName}' contains an executable! Could be unsafe.");
                            hasDisplayedWarning = true;
                            attachmentWarningDisplayed = true;
                            return;
                        }
                    }
                    catch (Exception)
                    {}

                    string scriptType = ContainsHiddenScript(tempFilePath);
                    if (!string.IsNullOrEmpty(scriptType))
                    {
                        ShowWarning(
                            $"Attachment '{attachment.FileName}' contains hidden scripts and may be unsafe!\nScript Type: {scriptType}");
                        hasDisplayedWarning = true;
                        attachmentWarningDisplayed = true;
                        return;
                    }

                    try { File.Delete(tempFilePath); } catch { }
                }

                if (!attachmentWarningDisplayed)
                {
                    hasDisplayedWarning = false;
                }

                var urlInfos = ExtractHyperlinksWithCriteria(mailItem);

                string emailId = mailItem.EntryID;
                if (disabledEmailIds.ContainsKey(emailId) && !urlInfos.Any())
                {
                    return;
                }

                if (urlInfos.Any())
                {
                    if ((now - lastUrlFormDisplayTime).TotalMilliseconds < 2000) return;
                    DisplayUrlForm(urlInfos);
                    lastUrlFormDisplayTime = now;
                }
                else
                {
                    CloseUrlForm();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                try { if (inspector != null) Marshal.ReleaseComObject(inspector); } catch { }
                try { if (explorer != null) Marshal.ReleaseComObject(explorer); } catch { }
                isProcessing = false;
            }
        }
        
        // 檢查隱藏腳本
        private string ContainsHiddenScript(string filePath)
        {
            
            try
            {
                string extension = Path.GetExtension(filePath).ToLower();
                
                // PDF 隱藏腳本檢查
                if (extension == ".pdf")
                {
                    using (PdfReader pdfReader = new PdfReader(filePath))
                    {
                        PdfDictionary catalog = pdfReader.Catalog;
                        
                        // 檢查 JavaScript (Names)
                        PdfDictionary names = catalog.GetAsDict(PdfName.NAMES);
                        if (names != null && names.GetAsDict(PdfName.JAVASCRIPT) != null) return "JavaScript";
                        
                        // 檢查表單事件
                        PdfDictionary acroForm = catalog.GetAsDict(PdfName.ACROFORM);
                        if (acroForm != null)
                        {
                            PdfArray fields = acroForm.GetAsArray(PdfName.FIELDS);
                            if (fields != null)
                            {
                                foreach (PdfObject obj in fields)
                                {
                                    PdfDictionary field = PdfReader.GetPdfObject(obj) as PdfDictionary;
                                    if (field != null && field.GetAsDict(PdfName.AA) != null) return "JavaScript (Form Action)";
                                }
                            }
                        }
                        PdfDictionary openAction = catalog.GetAsDict(PdfName.OPENACTION);
                        if (openAction != null && openAction.Get(PdfName.JS) != null) return "JavaScript (OpenAction)";
                        
                        // 檢查其他動作
                        if (PdfReader.GetPdfObject(catalog.Get(PdfName.AA)) is PRStream) return "JavaScript (Document Action)";
                    }
                }
                
                // ZIP/XZ 壓縮內腳本
                if (extension == ".zip" || extension == ".xz") return IsCompressedAndContainsScript(filePath) ? "Compressed Script" : null;
                
                // RAR 壓縮內可執行文件
                if (extension == ".rar") return IsRarAndContainsExecutable(filePath) ? "Executable in RAR" : null;
                
                // JS/VBS/PS1 腳本檢查
                if (extension == ".js" || extension == ".vbs" || extension == ".ps1")
                {
                    string fileContent = File.ReadAllText(filePath);
                    if (ContainsSuspiciousScript(fileContent)) return Path.GetExtension(filePath).Substring(1).ToUpper();
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // 檢查 RAR 壓縮檔是否包含可執行文件
        private bool IsRarAndContainsExecutable(string filePath)
        {
            try
            {
                using (var archive = SharpCompress.Archives.Rar.RarArchive.Open(filePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if ((entry.Size <= 2 * 1024 * 1024 || Ribbon.Instance.IsScanLargeAttachmentsEnabled()) && !entry.IsDirectory && IsExecutableFile(entry.Key))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // 檢查 ZIP/XZ 壓縮檔是否包含腳本
        private bool IsCompressedAndContainsScript(string filePath)
        {
            try
            {
                using (var archive = System.IO.Compression.ZipFile.OpenRead(filePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.Length <= 2 * 1024 * 1024 || Ribbon.Instance.IsScanLargeAttachmentsEnabled())
                        {
                            if (IsExecutableFile(entry.Name) || entry.Name.EndsWith(".js") || entry.Name.EndsWith(".vbs")) return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // 檢查文字內容是否包含可疑腳本
        private bool ContainsSuspiciousScript(string fileContent)
        {
            // 簡單模式匹配
            string[] patterns = { "eval(", "ActiveXObject", "WScript.Shell", "CreateObject", "shell.exec" };
            return patterns.Any(pattern => fileContent.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private List<UrlInfo> ExtractHyperlinksWithCriteria(Outlook.MailItem mailItem)
        {
            var urlInfos = new List<UrlInfo>();
            try
            {
                string htmlBody = mailItem.HTMLBody;
                if (string.IsNullOrEmpty(htmlBody)) return urlInfos;

                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(htmlBody);

                // 1. 提取所有 <a> 標籤的可見文字和實際連結
                var anchorNodes = doc.DocumentNode.SelectNodes("//a[@href]");
                var excludedDomains = Ribbon.Instance.GetExcludedDomains()?.ToList() ?? new List<string>();
                var normalizedExcluded = excludedDomains
                    .Select(d => NormalizeDomain(d))
                    .Where(d => !string.IsNullOrEmpty(d) && d.Contains('.'))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                string senderDomain = NormalizeDomain(mailItem.SenderEmailAddress.Split('@').Length > 1 ?
                    mailItem.SenderEmailAddress.Split('@')[1].ToLower() : "");

                if (anchorNodes != null)
                {
                    foreach (var node in anchorNodes)
                    {
                        string url = node.GetAttributeValue("href", string.Empty);
                        string visibleText = node.InnerText.Trim();

                        if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(visibleText) &&
                            !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) &&
                            !url.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                        {
                            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                            {
                                string host = uri.Host?.ToLower() ?? "";
                                string normalizedHost = NormalizeDomain(host);
                                string normalizedLower = NormalizeUrl(url).ToLower();

                                if (!string.IsNullOrEmpty(senderDomain) && 
                                    normalizedHost == senderDomain &&
                                    string.IsNullOrEmpty(uri.PathAndQuery.Trim('/')))
                                {
                                    continue;
                                }

                                bool isExcludedDomain = normalizedExcluded.Any(d =>
                                    string.Equals(normalizedHost, d, StringComparison.OrdinalIgnoreCase) ||
                                    normalizedHost.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

                                bool isMicrosoftOrStandard = normalizedHost.EndsWith("microsoft.com", StringComparison.OrdinalIgnoreCase) ||
                                                            normalizedHost.EndsWith("office.com", StringComparison.OrdinalIgnoreCase) ||
                                                            normalizedHost.EndsWith("w3.org", StringComparison.OrdinalIgnoreCase) ||
                                                            normalizedLower.Contains("aka.ms") ||
                                                            normalizedLower.Contains("dialin.teams.microsoft.com") ||
                                                            normalizedLower.Contains("teams.microsoft.com") ||
                                                            normalizedLower.Contains("www.webex.com") ||
                                                            normalizedLower.Contains("outlook.com") ||
                                                            normalizedLower.Contains("linkedin.com") ||
                                                            normalizedLower.Contains("licdn.com") ||
                                                            normalizedLower.Contains("alibaba.com") ||
                                                            normalizedLower.Contains("sharepoint.com") ||
                                                            normalizedLower.Contains("schemas.microsoft.com") ||
                                                            normalizedLower.Contains(".msonormal");

                                if (isExcludedDomain || isMicrosoftOrStandard)
                                {
                                    continue;
                                }

                            }

                            string normalizedUrl = NormalizeUrl(url);
                            if (!string.IsNullOrEmpty(normalizedUrl) && !normalizedUrl.EndsWith("#"))
                            {
                                urlInfos.Add(new UrlInfo
                                {
                                    Url = url,
                                    VisibleText = visibleText,
                                    HasMismatch = !string.Equals(NormalizeUrl(url), NormalizeUrl(visibleText), StringComparison.OrdinalIgnoreCase)
                                });
                            }
                        }
                    }
                }

                // 2. 提取純文字中的 URL (正則匹配)
                Regex urlRegex = new Regex(@"(?:https?://|www\.)[a-zA-Z0-9-]+(\.[a-zA-Z]{2,})+(?:/[\w\-./?%&=;:#@]*[^<>\s])?", RegexOptions.IgnoreCase);
                
                var textMatches = urlRegex.Matches(HttpUtility.HtmlDecode(htmlBody));
                foreach (System.Text.RegularExpressions.Match match in textMatches)
                {
                    string url = match.Value.TrimEnd('#');
                    url = url.Trim().TrimEnd('"', '\'', ')', ']', '>');

                    if (string.IsNullOrWhiteSpace(url)) continue;

                    if (urlInfos.Any(u => u.Url == url)) continue;

                    if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                        url = "https://" + url;

                    string host = "";
                    string normalizedHost = "";

                    if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                    {
                        host = uri.Host.ToLower();
                        normalizedHost = NormalizeDomain(host);
                        string normalizedLower = NormalizeUrl(url).ToLower();

                        if (!string.IsNullOrEmpty(senderDomain) &&
                            normalizedHost == senderDomain &&
                            string.IsNullOrEmpty(uri.PathAndQuery.Trim('/')))
                        {
                            continue;
                        }

                        bool isExcludedDomain = normalizedExcluded.Any(d =>
                            string.Equals(normalizedHost, d, StringComparison.OrdinalIgnoreCase) ||
                            normalizedHost.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

                        bool isMicrosoftOrStandard = normalizedHost.EndsWith("microsoft.com", StringComparison.OrdinalIgnoreCase) ||
                                                    normalizedHost.EndsWith("office.com", StringComparison.OrdinalIgnoreCase) ||
                                                    normalizedHost.EndsWith("w3.org", StringComparison.OrdinalIgnoreCase) ||
                                                    normalizedLower.Contains("aka.ms") ||
                                                    normalizedLower.Contains("dialin.teams.microsoft.com") ||
                                                    normalizedLower.Contains("teams.microsoft.com") ||
                                                    normalizedLower.Contains("www.webex.com") ||
                                                    normalizedLower.Contains("outlook.com") ||
                                                    normalizedLower.Contains("alibaba.com") ||
                                                    normalizedLower.Contains("linkedin.com") ||
                                                    normalizedLower.Contains("licdn.com") ||
                                                    normalizedLower.Contains("sharepoint.com") ||
                                                    normalizedLower.Contains("schemas.microsoft.com") ||
                                                    normalizedLower.Contains(".msonormal");

                        if (!(isExcludedDomain || isMicrosoftOrStandard))
                        {
                            urlInfos.Add(new UrlInfo { Url = url, VisibleText = url, HasMismatch = false });
                        }
                    }
                }

                // 3. 處理引用回覆
                int quoteIndex = htmlBody.IndexOf("> ", StringComparison.OrdinalIgnoreCase);
                if (quoteIndex > 0 && urlInfos.Count == 0)
                {
                    string quoteText = htmlBody.Substring(quoteIndex);
                    HtmlAgilityPack.HtmlDocument quoteDoc = new HtmlAgilityPack.HtmlDocument();
                    try
                    {
                        quoteDoc.LoadHtml("<div>" + HttpUtility.HtmlEncode(quoteText) + "</div>");
                        var quoteAnchorNodes = quoteDoc.DocumentNode.SelectNodes("//a[@href]");
                        if (quoteAnchorNodes != null)
                        {
                            foreach (var node in quoteAnchorNodes)
                            {
                                string href = node.GetAttributeValue("href", string.Empty);
                                href = href.Trim().TrimEnd('"', '\'', ')', ']', '>');
                                string visibleText = node.InnerText.Trim();

                                if (!string.IsNullOrEmpty(href) && !string.IsNullOrEmpty(visibleText) &&
                                    !href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) &&
                                    !href.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (Uri.TryCreate(href, UriKind.Absolute, out Uri uri))
                                    {
                                        string host = uri.Host.ToLower();
                                        string normalizedHost = NormalizeDomain(host);
                                        string normalizedLower = NormalizeUrl(href).ToLower();

                                        if (!string.IsNullOrEmpty(senderDomain) &&
                                            normalizedHost == senderDomain &&
                                            string.IsNullOrEmpty(uri.PathAndQuery.Trim('/')))
                                        {
                                            continue;
                                        }

                                        bool isExcludedDomain = normalizedExcluded.Any(d =>
                                            string.Equals(normalizedHost, d, StringComparison.OrdinalIgnoreCase) ||
                                            normalizedHost.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

                                        bool isMicrosoftOrStandard = normalizedHost.EndsWith("microsoft.com", StringComparison.OrdinalIgnoreCase) ||
                                                                    normalizedHost.EndsWith("office.com", StringComparison.OrdinalIgnoreCase) ||
                                                                    normalizedHost.EndsWith("w3.org", StringComparison.OrdinalIgnoreCase) ||
                                                                    normalizedLower.Contains("aka.ms") ||
                                                                    normalizedLower.Contains("dialin.teams.microsoft.com") ||
                                                                    normalizedLower.Contains("teams.microsoft.com") ||
                                                                    normalizedLower.Contains("www.webex.com") ||
                                                                    normalizedLower.Contains("outlook.com") ||
                                                                    normalizedLower.Contains("linkedin.com") ||
                                                                    normalizedLower.Contains("licdn.com") ||
                                                                    normalizedLower.Contains("sharepoint.com") ||
                                                                    normalizedLower.Contains("schemas.microsoft.com") ||
                                                                    normalizedLower.Contains(".msonormal");

                                        if (isExcludedDomain || isMicrosoftOrStandard)
                                        {
                                            continue;
                                        }
                                    }

                                    string normalizedUrl = NormalizeUrl(href);
                                    if (!string.IsNullOrEmpty(normalizedUrl) && !normalizedUrl.EndsWith("#"))
                                    {
                                        if (!urlInfos.Any(u => u.Url == href))
                                        {
                                            urlInfos.Add(new UrlInfo { Url = href, VisibleText = visibleText, HasMismatch = !string.Equals(NormalizeUrl(href), NormalizeUrl(visibleText), StringComparison.OrdinalIgnoreCase) });
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return urlInfos;
            }
            catch (Exception)
            {
                return urlInfos;
            }
        }

        private string NormalizeUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;

            string normalized = url;
            if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(8);
            else if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(7);
            
            if (normalized.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring(4);

            normalized = normalized.TrimEnd('/');
            return normalized;
        }

        private static string NormalizeDomain(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            string normalized = input.ToLower().Trim();

            if (!normalized.StartsWith("http://") && !normalized.StartsWith("https://"))
            {
                normalized = "http://" + normalized;
            }

            if (Uri.TryCreate(normalized, UriKind.Absolute, out Uri uri))
            {
                string host = uri.Host.ToLower();
                if (host.StartsWith("www.")) host = host.Substring(4);
                return host;
            }
            return input.ToLower().Trim();
        }
        
        private bool IsInvalidUrlPattern(string url)
        {
            string lowerUrl = url.ToLowerInvariant();
            return lowerUrl.Contains("msonospacing") || 
                   lowerUrl.Contains("msohyperlink") ||
                    lowerUrl.Contains("@");
        }

        private bool IsValidUrl(string url)
        {
            try
            {
                new Uri(url);
                if (url.IndexOf(".MsoNormal", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    url.EndsWith("><head><meta", StringComparison.OrdinalIgnoreCase)) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private IEnumerable<string> ExtractVisibleUrls(string text)
        {
            var matches = Regex.Matches(text, @"(?:https?://)?(?:www\.)?([a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}(?:[/#][^\s<>""]*)?(?=\s|$|<|>|""|[\.,)])",
                RegexOptions.IgnoreCase);
            
            return matches.Cast<Match>()
                .Select(m => {
                    string url = m.Value;
                    if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                        url = "https://" + url;
                    return url;
                })
                .Where(u => !string.IsNullOrEmpty(u) && IsValidUrl(u) && !u.Contains("@"));
        }
        
        /// <summary>
        /// 關閉URL表单
        /// </summary>
        private void CloseUrlForm()
        {
            if (urlForm != null && !urlForm.IsDisposed && isUrlFormOpen)
            {
                try
                {
                    if (urlForm.InvokeRequired)
                    {
                        urlForm.Invoke(new Action(() => {
                            urlForm.Close();
                        }));
                    }
                    else
                    {
                        urlForm.Close();
                    }
                    System.Threading.Thread.Sleep(50);
                }
                catch (Exception)
                {
                    // 靜默處理錯誤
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
                        aiResultForm.Invoke(new Action(() => { aiResultForm.Close(); }));
                    }
                    else
                    {
                        aiResultForm.Close();
                    }
                }
                catch (Exception) { }
                finally { aiResultForm = null; }
            }
        }

        private bool IsCompressedAndContainsExecutable(string filePath)
        {
            try
            {
                using (var archive = System.IO.Compression.ZipFile.OpenRead(filePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (IsExecutableFile(entry.Name))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private bool IsExecutableFile(string fileName)
        {
            string[] executableExtensions = { ".exe", ".bat", ".cmd", ".js", ".vbs", ".ps1", ".scr", ".msi", ".iso", ".img", ".jar" };
            return executableExtensions.Any(ext => fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsImageAttachment(string fileName)
        {
            string extension = Path.GetExtension(fileName).ToLower();
            string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
            return imageExtensions.Contains(extension);
        }

        private void OnNewEmailSelected(Outlook.MailItem mailItem)
        {
            hasDisplayedWarning = false;
            if (isUrlFormOpen) CloseUrlForm();

            var urlInfos = ExtractHyperlinksWithCriteria(mailItem);

            if (!urlInfos.Any())
            {
                this.currentUrls = null;
                return;
            }
            this.currentUrls = urlInfos.ToList();
            DisplayUrlForm(urlInfos);
        }

        private Outlook.MailItem GetSelectedMailItem()
        {
            try
            {
                var explorer = new Outlook.Application().ActiveExplorer();
                var selection = explorer.Selection;
                if (selection != null && selection.Count > 0)
                {
                    var mailItem = selection[1] as Outlook.MailItem;
                    if (mailItem != null) return mailItem;
                }
            }
            catch (Exception) { }
            return null;
        }

        private void OnEmailSelected() 
        {
            CloseUrlForm();
            var mailItem = GetSelectedMailItem();
            if (mailItem != null)
            {
                DateTime now = DateTime.Now;
                if (mailItem.EntryID == lastProcessedEmailId && (now - lastEventTime).TotalMilliseconds < 2000) return;
                ProcessEmail(mailItem);
            }
            else
            {
                CloseUrlForm();
            }
            hasDisplayedWarning = false;
        }

        private bool DisableLinksInEmail(ref string emailBody)
        {
            try
            {
                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(emailBody ?? string.Empty);

                HtmlNodeCollection links = doc.DocumentNode.SelectNodes("//a[@href]");
                int count = links?.Count ?? 0;
                if (links != null && count > 0)
                {
                    foreach (var link in links.ToList())
                    {
                        string href = link.GetAttributeValue("href", string.Empty);
                        if (!string.IsNullOrEmpty(href))
                        {
                            if (!disabledLinks.ContainsKey(href)) disabledLinks[href] = href;
                            string linkText = link.InnerText.Trim();
                            
                            if (string.IsNullOrEmpty(linkText)) linkText = href;
                            
                            var parentNode = link.ParentNode;
                            if (parentNode != null)
                            {
                                parentNode.ReplaceChild(doc.CreateTextNode(linkText), link);
                            }
                        }
                    }
                    
                    // 正規表達式清理
                    emailBody = Regex.Replace(doc.DocumentNode.OuterHtml, @"<a\s+[^>]*>", "", RegexOptions.IgnoreCase);
                    emailBody = Regex.Replace(emailBody, @"(https?://\S+|www\.\S+)", "[LINK DISABLED]", RegexOptions.IgnoreCase);
                    emailBody = Regex.Replace(emailBody, @"\s+", " ").Trim();
                    
                    doc.LoadHtml(emailBody);
                    emailBody = doc.DocumentNode.OuterHtml;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred while disabling links: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private bool IsLinkDisabled(HtmlNode link)
        {
            return link.GetAttributeValue("href", string.Empty) == "#" && !link.HasAttributes;
        }

        private void CloseWarningForm()
        {
            if (urlForm != null && !urlForm.IsDisposed)
            {
                if (urlForm.InvokeRequired)
                {
                    urlForm.Invoke(new Action(() => {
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

        private void DisplayUrlForm(List<UrlInfo> urls)
        {
            if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid())
            {
                return;
            }

            var selectedEmail = GetSelectedEmail();
            string emailId = selectedEmail?.EntryID ?? string.Empty;

            if (disabledEmailIds.ContainsKey(emailId) && !urls.Any())
            {
                CloseUrlForm();
                return;
            }

            if (!urls.Any() && disabledLinks.Count > 0 && !disabledEmailIds.ContainsKey(emailId))
            {
                CloseUrlForm();
                return;
            }

            if (isUrlFormOpen && urlForm != null)
            {
                CloseUrlForm();
            }

            try
            {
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

                urlForm.FormClosed += (s, e) => {
                    if (urlForm != null)
                    {
                        urlForm.Dispose();
                    }
                    isUrlFormOpen = false;
                    urlForm = null;
                };

                var tableLayout = new TableLayoutPanel
                {
                    ColumnCount = 2,
                    RowCount = 6,
                    Dock = DockStyle.Fill,
                    AutoSize = true
                };

                var warningLabel = new Label
                {
                    Text = "Warning: The following URLs are in the email:",
                    AutoSize = true,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    ForeColor = Color.DarkRed,
                    Dock = DockStyle.Fill
                };
                var urlListBox = new ListBox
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
                    if (urlListBox.Items.Count > 0)
                    {
                        urlListBox.SelectedIndex = 0;
                        urlListBox.Focus();
                    }
                }
                urlListBox.DisplayMember = "Url";

                var selectedUrlLabel = new Label
                {
                    Text = "Selected URL Details:",
                    AutoSize = true,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    ForeColor = Color.DarkBlue,
                    Dock = DockStyle.Fill
                };
                var selectedUrlTextBox = new TextBox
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
                var mismatchWarningLabel = new Label
                {
                    Text = "",
                    AutoSize = true,
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    ForeColor = Color.Red,
                    Dock = DockStyle.Fill,
                    Visible = false
                };

                urlListBox.SelectedIndexChanged += (s, e) =>
                {
                    if (urlListBox.SelectedItem is UrlInfo selectedInfo)
                    {
                        selectedUrlTextBox.Text = $"**URL:** {selectedInfo.Url}\r\n**Visible Text:** {selectedInfo.VisibleText}";
                        mismatchWarningLabel.Text = selectedInfo.HasMismatch ?
                            "Warning: The URL differs from the embedded link. It could indicate a phishing attempt. Proceed with caution!" :
                            "";
                        mismatchWarningLabel.Visible = selectedInfo.HasMismatch;
                    }
                };

                tableLayout.Controls.Add(warningLabel, 0, 0);
                tableLayout.Controls.Add(urlListBox, 0, 1);
                tableLayout.SetColumnSpan(urlListBox, 2);
                tableLayout.Controls.Add(selectedUrlLabel, 0, 2);
                tableLayout.Controls.Add(selectedUrlTextBox, 0, 3);
                tableLayout.SetColumnSpan(selectedUrlTextBox, 2);
                tableLayout.Controls.Add(mismatchWarningLabel, 0, 4);
                tableLayout.SetColumnSpan(mismatchWarningLabel, 2);
                tableLayout.Controls.Add(new Label
                {
                    Text = "Verify the Website: Paste the selected URL into a browser, and confirm it is safe. If not, disable the links or delete the email.",
                    AutoSize = true,
                    Font = new Font("Arial", 9, FontStyle.Italic)
                }, 0, 5);
                tableLayout.SetColumnSpan(tableLayout.Controls[tableLayout.Controls.Count - 1], 2);

                var buttonPanel = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown,
                    Dock = DockStyle.Right,
                    AutoSize = true,
                    Padding = new Padding(5, 50, 5, 50)
                };

                var previewButton = new Button
                {
                    Text = "Preview",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40),
                    Enabled = urlListBox.SelectedItem != null
                };
                previewButton.Click += async (s, e) =>
                {
                    if (urlListBox.SelectedItem is UrlInfo selectedUrlInfo)
                    {
                        if (selectedUrlInfo.HasMismatch)
                        {
                            var result = MessageBox.Show(
                                "Potential phishing detected. Are you sure you want to proceed with the preview?",
                                "Phishing Warning",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);

                            if (result != DialogResult.Yes)
                            {
                                return;
                            }
                        }

                        await ShowLinkScreenshot(selectedUrlInfo.Url, urlForm);
                    }
                };
                urlListBox.SelectedIndexChanged += (s, e) =>
                {
                    previewButton.Enabled = urlListBox.SelectedItem is UrlInfo;
                };

                var verifyWebsiteButton = new Button
                {
                    Text = "AI Check",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40)
                };
                verifyWebsiteButton.Click += async (s, e) =>
                {
                    if (urlListBox.SelectedItem is UrlInfo selectedUrlInfo)
                    {
                        if (string.IsNullOrWhiteSpace(OutlookProtection.Properties.Settings.Default.VirusTotalApiKey))
                        {
                            string key =
                                Microsoft.VisualBasic.Interaction.InputBox(
                                    "Enter your VirusTotal API key (get free at: https://www.virustotal.com/gui/my-apikey)",
                                    "VirusTotal API Key Required", "");

                            if (string.IsNullOrWhiteSpace(key))
                            {
                                MessageBox.Show("No key entered. Scanning will use local checks only.",
                                    "Local Mode", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                OutlookProtection.Properties.Settings.Default.VirusTotalApiKey =
                                    key.Trim();
                                OutlookProtection.Properties.Settings.Default.Save();
                                OutlookProtection.Properties.Settings.Default.Reload();
                            }
                        }

                        var loadingForm = new Form
                        {
                            Text = "AI Check Running...",
                            Width = 900,
                            Height = 350,
                            StartPosition = FormStartPosition.CenterScreen,
                            FormBorderStyle = FormBorderStyle.FixedDialog,
                            ControlBox = false,
                            BackColor = Color.White
                        };

                        var loadingLabel = new Label
                        {
                            Text = "Analyzing URL with AI...\r\nPlease wait.",
                            Dock = DockStyle.Fill,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Padding = new Padding(10),
                            Font = new Font("Segoe UI", 11, FontStyle.Bold)
                        };

                        loadingForm.Controls.Add(loadingLabel);
                        loadingForm.Show();

                        AiResult aiResult = null;

                        try
                        {
                            aiResult = await Task.Run(() => AIManager.AnalyzeUrlAsync(selectedUrlInfo.Url));
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            loadingForm.Close();
                            loadingForm.Dispose();
                        }

                        if (aiResultForm != null && !aiResultForm.IsDisposed)
                        {
                            aiResultForm.Close();
                            aiResultForm.Dispose();
                        }

                        aiResultForm = new Form
                        {
                            Text = "AI Check Result",
                            Width = 1300,
                            Height = 500,
                            StartPosition = FormStartPosition.CenterScreen,
                            FormBorderStyle = FormBorderStyle.FixedDialog,
                            BackColor = Color.White
                        };

                        var aiPanel = new Panel
                        {
                            Dock = DockStyle.Fill,
                            Padding = new Padding(20),
                            BackColor = Color.White
                        };

                        var urlBox = new TextBox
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

                        RichTextBox resultBox = new RichTextBox
                        {
                            Dock = DockStyle.Fill,
                            ReadOnly = true,
                            Font = new Font("Segoe UI", 11),
                            BorderStyle = BorderStyle.None,
                            BackColor = Color.White
                        };

                        resultBox.AppendText("AI Check Result for URL:\r\n\r\n");
                        resultBox.AppendText("► Risk: ");

                        if (aiResult.RiskLabel == "PHISHING" || aiResult.RiskLabel == "SUSPICIOUS")
                        {
                            resultBox.SelectionColor = Color.Red;
                            resultBox.SelectionFont = new Font(resultBox.Font, FontStyle.Bold);
                        }
                        else if (aiResult.RiskLabel == "SAFE")
                        {
                            resultBox.SelectionColor = Color.Green;
                            resultBox.SelectionFont = new Font(resultBox.Font, FontStyle.Bold);
                        }

                        resultBox.AppendText(aiResult.RiskLabel + "\r\n");

                        resultBox.SelectionColor = Color.Black;
                        resultBox.SelectionFont = resultBox.Font;

                        resultBox.AppendText("► Score: ");
                        if (aiResult.RiskScore >= 50)
                            resultBox.SelectionColor = Color.Red;
                        else if (aiResult.RiskScore <= 10)
                            resultBox.SelectionColor = Color.Green;

                        resultBox.SelectionFont = new Font(resultBox.Font, FontStyle.Bold);
                        resultBox.AppendText(aiResult.RiskScore + "/100\r\n");

                        resultBox.SelectionColor = Color.Black;
                        resultBox.SelectionFont = resultBox.Font;
                        resultBox.AppendText($"► Details: {aiResult.Details}\r\n\r\n");

                        if (aiResult.RiskLabel == "PHISHING" || aiResult.RiskScore >= 80)
                        {
                            resultBox.SelectionColor = Color.Red;
                            resultBox.SelectionFont = new Font(resultBox.Font, FontStyle.Bold);
                            resultBox.AppendText(
                                "Warning: This link appears risky. Consider deleting the email or disabling the links.\r\n");
                        }
                        
                        if (!(aiResult.Details?.IndexOf("VirusTotal", StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            resultBox.SelectionColor = Color.OrangeRed;
                            resultBox.SelectionFont = new Font(resultBox.Font, FontStyle.Bold);
                            resultBox.AppendText("\r\nNote: VirusTotal unavailable — local checks only.");
                        }
                        
                        resultBox.SelectionColor = Color.Black;
                        resultBox.SelectionFont = resultBox.Font;

                        aiPanel.Controls.Add(resultBox);
                        aiPanel.Controls.Add(urlBox);
                        aiResultForm.Controls.Add(aiPanel);
                        aiResultForm.Show();
                    }
                };

                var disableButton = new Button
                {
                    Text = "Disable",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40)
                };
                disableButton.Click += (s, e) =>
                {
                    try
                    {
                        var currentEmail = GetSelectedEmail();
                        if (currentEmail != null)
                        {
                            urlForm.Close();
                            string emailBody = currentEmail.HTMLBody;
                            if (DisableLinksInEmail(ref emailBody))
                            {
                                currentEmail.HTMLBody = emailBody;
                                currentEmail.Save();
                                var exp = Application.ActiveExplorer();
                                exp.Activate();
                                disabledEmailIds[emailId] = true;
                                
                                var urlsAfter = ExtractHyperlinksWithCriteria(currentEmail);
                                if (urlsAfter.Any())
                                {
                                    currentEmail.Body = Regex.Replace(currentEmail.Body, @"(https?://\S+|www\.\S+)", "[LINK DISABLED]", RegexOptions.IgnoreCase);
                                    currentEmail.Save();
                                    exp.Activate();
                                }
                            }
                        }
                        else { MessageBox.Show("No email is currently selected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    }
                    catch (Exception ex) { MessageBox.Show($"Error occurred while disabling links: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    finally
                    {
                        var currentEmail = GetSelectedEmail();
                        if (currentEmail != null)
                        {
                            var updatedUrls = ExtractHyperlinksWithCriteria(currentEmail);
                            if (updatedUrls.Any()) { DisplayUrlForm(updatedUrls); }
                        }
                    }
                };

                var deleteButton = new Button
                {
                    Text = "Delete",
                    Font = new Font("Arial", 10, FontStyle.Bold),
                    Size = new Size(145, 40)
                };
                deleteButton.Click += (s, e) =>
                {
                    var currentEmail = GetSelectedEmail();
                    if (currentEmail != null)
                    {
                        if (MessageBox.Show("Are you sure you want to delete this email?", "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            currentEmail.Delete();
                            urlForm.Close();
                        }
                    }
                    else { MessageBox.Show("No email is currently selected.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                };

                buttonPanel.Controls.Add(previewButton);
                buttonPanel.Controls.Add(verifyWebsiteButton);
                buttonPanel.Controls.Add(disableButton);
                buttonPanel.Controls.Add(deleteButton);
                urlForm.Controls.Add(tableLayout);
                urlForm.Controls.Add(buttonPanel);

                isUrlFormOpen = true;
                try
                {
                    urlForm.Show();
                }
                catch (Exception)
                {
                    isUrlFormOpen = false;
                    urlForm = null;
                }
            }
            catch (Exception)
            {
                isUrlFormOpen = false;
                urlForm = null;
            }
        }

        private static string GetRegistryValue(string keyName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\OutlookProtection"))
                {
                    return key?.GetValue(keyName) as string;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void SetRegistryValue(string keyName, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\OutlookProtection"))
                {
                    key.SetValue(keyName, value);
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Failed to save API key to Registry. Check permissions.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        private List<string> ExtractLinksFromEmailContent(string emailBody)
        {
            var links = new List<string>();
            try
            {
                string linkPattern = @"href\s*=\s*""([^""]*)""";
                var matches = Regex.Matches(emailBody, linkPattern, RegexOptions.IgnoreCase);
                foreach (Match match in matches)
                {
                    if (match.Groups.Count > 1)
                    {
                        string link = match.Groups[1].Value.Trim();
                        if (!string.IsNullOrEmpty(link) && !link.Contains("@")) links.Add(link);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error extracting links: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return links;
        }

        private Outlook.MailItem GetSelectedEmail()
        {
            try
            {
                Outlook.Explorer explorer = new Outlook.Application().ActiveExplorer();
                if (explorer.Selection.Count > 0)
                {
                    var mailItem = explorer.Selection[1] as Outlook.MailItem;
                    if (mailItem != null) return mailItem;
                }
            }
            catch (Exception ex) { MessageBox.Show($"Error retrieving selected email: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            return null;
        }

        private string ExtractWebsite(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                return $"{uri.Scheme}://{uri.Host}";
            }
            catch { return url; }
        }

        private void DisableUrl(string url) { MessageBox.Show("The URL has been disabled."); }

        #endregion

        public partial class ScreenshotHelper
        {
            // ---- Static Part (Browser Management) ----
            static ScreenshotHelper() {
                string logPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OutlookProtection", "screenshot.log");

                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                TextWriterTraceListener listener = new TextWriterTraceListener(logPath);
                Debug.Listeners.Add(listener);
                Debug.AutoFlush = true;
            }
            private static readonly object _browserLock = new object();

            // ---- Main Workflow ----
            public async Task<byte[]> CaptureScreenshotAsync(string url, CancellationToken cancellationToken)
            {
                try
                {
                    
                    chromeExePath = await DownloadAndExtractChromiumAsync();
                    if (!File.Exists(chromeExePath))
                    {
                        throw new FileNotFoundException($"Chromium executable not found at: {chromeExePath}");
                    }

                    IBrowser browser = null;
                    bool needsNewBrowser = false;
                    IBrowser browserToClose = null;

                    lock (_browserLock)
                    {
                        if (_browser == null || !_browser.IsConnected)
                        {
                            needsNewBrowser = true;
                            if (_browser != null)
                            {
                                browserToClose = _browser;
                                _browser = null;
                            }
                        }
                        else
                        {
                            browser = _browser;
                        }
                    }

                    if (needsNewBrowser && browserToClose != null)
                    {
                        try { await browserToClose.CloseAsync(); }
                        catch (Exception) { }
                    }

                    if (needsNewBrowser)
                    {
                        try
                        {
                            var launchOptions = new LaunchOptions
                            {
                                Headless = true,
                                ExecutablePath = chromeExePath,
                                IgnoreHTTPSErrors = false,
                                Args = new[]
                                {
                                    "--no-sandbox",
                                    "--disable-setuid-sandbox",
                                    "--disable-extensions",
                                    "--disable-background-networking",
                                    "--disable-sync",
                                    "--disable-default-apps",
                                    "--disable-translate",
                                    "--single-process"
                                }
                            };

                            browser = await Puppeteer.LaunchAsync(launchOptions);
                        }
                        catch (Exception)
                        {
                            throw;
                        }

                        lock (_browserLock)
                        {
                            _browser = browser;
                        }
                    }

                    var page = await browser.NewPageAsync();
                    await page.SetJavaScriptEnabledAsync(false);
                    await page.SetBypassCSPAsync(true);
                    await page.SetViewportAsync(new ViewPortOptions { Width = 1200, Height = 800 });
                    await page.GoToAsync(url, new NavigationOptions
                    {
                        WaitUntil = new[] { WaitUntilNavigation.DOMContentLoaded },
                        Timeout = 10000
                    });

                    await Task.Delay(DoubleClickThreshold, cancellationToken);
                    var screenshot = await page.ScreenshotDataAsync(new ScreenshotOptions { FullPage = false });

                    await page.CloseAsync();
                    return screenshot;
                }
                catch (PuppeteerSharp.PuppeteerException pex) when (pex.Message.Contains("ERR_CERT"))
                {
                    ShowPhishingWarning(url, pex.Message);
                    return null;
                }
                catch (Exception ex)
                {
                    ShowPhishingWarning(url, ex.Message);
                    return null;
                }
            }
            
            private static async Task<string> DownloadAndExtractChromiumAsync()
            {
                const string chromiumUrl = "https://storage.googleapis.com/chrome-for-testing-public/121.0.6167.85/win64/chrome-win64.zip";
           
                string basePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "OutlookProtection", "chromium");

                string zipPath = Path.Combine(basePath, "chrome.zip");
                string exePath = Path.Combine(basePath, "chrome-win64", "chrome.exe");

                if (File.Exists(exePath))
                    return exePath;
                
                Directory.CreateDirectory(basePath);

                using (var client = new HttpClient())
                {
                    var data = await client.GetByteArrayAsync(chromiumUrl);
                    File.WriteAllBytes(zipPath, data);
                }
                
                if (Directory.Exists(Path.Combine(basePath, "chrome-win64")))
                {
                    Directory.Delete(Path.Combine(basePath, "chrome-win64"), true);
                }
                
                ZipFile.ExtractToDirectory(zipPath, basePath);
                File.Delete(zipPath);

                return exePath;
            }

            private void ShowPhishingWarning(string url, string reason)
            {
                MessageBox.Show(
                    $"⚠️ The link:\n\n{url}\n\ntriggered a security warning:\n{reason}\n\nThis link may be part of a phishing or malware attack.\nScreenshot is blocked. We recommend deleting this email.",
                    "Suspicious Link Detected",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            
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
        
        private async Task<string> CheckForRedirectAsync(string url)
        {
            try
            {
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler))
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, url);
                    var response = await client.SendAsync(request);

                    if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400 && response.Headers.Location != null)
                    {
                        return response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location.ToString()
                            : new Uri(new Uri(url), response.Headers.Location).ToString();
                    }
                }
            }
            catch (Exception){}

            return url;
        }
        
        private string GetMainDomain(string url)
        {
            try
            {
                var uri = new Uri(url);
                string host = uri.Host.ToLowerInvariant();

                if (host.StartsWith("www."))
                    host = host.Substring(4);

                return host;
            }
            catch (Exception)
            {
                return url;
            }
        }
        
        private async Task ShowLinkScreenshot(string url, Form urlVerificationForm)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show("You appear to be offline. Screenshot cannot be created.", "Network Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (screenshotCancellationTokenSource != null)
            {
                screenshotCancellationTokenSource.Cancel();
                screenshotCancellationTokenSource.Dispose();
            }
            screenshotCancellationTokenSource = new CancellationTokenSource();

            var screenshotForm = new Form
            {
                Text = "Screenshot Preview",
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                BackColor = Color.White,
                Padding = new Padding(10)
            };

            var loadingLabel = new Label
            {
                Text = "Loading screenshot, please wait...",
                AutoSize = true,
                Font = new Font("Arial", 12, FontStyle.Italic),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill
            };

            screenshotForm.Controls.Add(loadingLabel);
            screenshotForm.Show();
            
            if (urlVerificationForm != null)
            {
                urlVerificationForm.FormClosed += (sender, e) =>
                {
                    if (!screenshotForm.IsDisposed)
                    {
                        screenshotForm.Invoke((MethodInvoker)(() => screenshotForm.Close()));
                    }
                    if (screenshotCancellationTokenSource != null)
                    {
                        screenshotCancellationTokenSource.Cancel();
                    }
                };
            }

            screenshotForm.Show();
            screenshotForm.TopMost = true;

            try
            {
                var redirectUrl = await CheckForRedirectAsync(url);
                var cancellationToken = screenshotCancellationTokenSource.Token;
                string finalUrl = url;

                if (!string.IsNullOrEmpty(redirectUrl))
                {

                    string expectedDomain = GetMainDomain(url);
                    string actualDomain = GetMainDomain(redirectUrl);

                    if (expectedDomain != actualDomain)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            screenshotForm.Invoke((MethodInvoker)(() => screenshotForm.Close()));
                            urlVerificationForm?.Invoke((MethodInvoker)(() => urlVerificationForm.Close()));
                            return;
                        }
                        var result = MessageBox.Show(
                            $"Warning: The URL redirects to a different address.\n\nOriginal: {url}\nFinal: {redirectUrl}\n\nDo you still want to proceed?",
                            "Redirect Warning",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);

                        if (result == DialogResult.Yes)
                        {
                            finalUrl = redirectUrl;
                        }
                        else
                        {
                            finalUrl = url;
                        }
                    }
                }

                url = finalUrl;
            }
            catch (Exception)
            {}
     
            try
            {

                var screenshotHelper = new ScreenshotHelper();
                var screenshotData = await screenshotHelper.CaptureScreenshotAsync(url, screenshotCancellationTokenSource.Token);

                if (screenshotData != null)
                {
                    screenshotForm.Invoke(new Action(() =>
                    {
                        if (!screenshotForm.IsDisposed)
                        {
                            screenshotForm.Controls.Clear();
                            using (var ms = new MemoryStream(screenshotData))
                            {
                                Image screenshot = Image.FromStream(ms);
                                var pictureBox = new PictureBox
                                {
                                    Image = screenshot,
                                    SizeMode = PictureBoxSizeMode.AutoSize,
                                    Dock = DockStyle.Fill
                                };
                                screenshotForm.Controls.Add(pictureBox);
                                screenshotForm.AutoSize = true;
                            }
                        }
                    }));
                }
                else
                {
                    if (!screenshotForm.IsDisposed)
                    {
                        screenshotForm.Invoke(new Action(() => screenshotForm.Close()));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (!screenshotForm.IsDisposed)
                {
                    screenshotForm.Invoke(new Action(() => screenshotForm.Close()));
                }
            }
            catch (Exception ex)
            {
                screenshotForm.Invoke(new Action(() =>
                {
                    if (!screenshotForm.IsDisposed)
                    {
                        screenshotForm.Controls.Clear();
                        var errorLabel = new Label
                        {
                            Text = $"Failed to load screenshot: {ex.Message}",
                            AutoSize = true,
                            Font = new Font("Arial", 12, FontStyle.Bold),
                            ForeColor = Color.Red,
                            TextAlign = ContentAlignment.MiddleCenter,
                            Dock = DockStyle.Fill
                        };
                        screenshotForm.Controls.Add(errorLabel);
                        screenshotForm.AutoSize = true;
                    }
                }));
            }
            finally
            {
                if (!screenshotForm.IsDisposed && screenshotForm.Controls.Count == 0)
                {
                    screenshotForm.Invoke(new Action(() => screenshotForm.Close()));
                }
            }
        }

        private static async Task<string> DownloadAndExtractChromiumAsync()
        {
            const string url = "https://storage.googleapis.com/chromium-browser-snapshots/Win_x64/1095492/chrome-win.zip";
            string localAppPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OutlookProtection", "chromium");

            string zipPath = Path.Combine(localAppPath, "chrome.zip");
            string exePath = Path.Combine(localAppPath, "chrome-win", "chrome.exe");

            if (File.Exists(exePath)) return exePath;

            Directory.CreateDirectory(localAppPath);
            using (var client = new HttpClient())
            {
                var data = await client.GetByteArrayAsync(url);
                File.WriteAllBytes(zipPath, data);
            }

            if (Directory.Exists(Path.Combine(localAppPath, "chrome-win")))
            {
                Directory.Delete(Path.Combine(localAppPath, "chrome-win"), true);
            }

            ZipFile.ExtractToDirectory(zipPath, localAppPath);
            File.Delete(zipPath);

            return exePath;
        }
    }
}
