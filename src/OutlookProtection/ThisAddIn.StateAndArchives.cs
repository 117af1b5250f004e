/*
 * Holds the add-in's per-session state and its archive checks. At startup it hooks the assembly
 * resolver, loads the trial or license status and reports it, then subscribes to SelectionChange
 * of the active explorer and to NewInspector, which fires when a mail opens in its own window. At
 * shutdown it disposes the shared screenshot browser. Each archive check opens the file at the
 * given path, walks its entries and returns true on the first entry IsExecutableFile accepts (one
 * check also accepts script endings). Any exception returns false.
 */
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
        /// <summary>
        /// DateTime.MinValue stands for never: the time elapsed since it is far beyond the 500 ms
        /// values below.
        /// </summary>
        private DateTime lastEventTime = DateTime.MinValue;
        private TimeSpan debounceInterval = TimeSpan.FromMilliseconds(500);
        private bool isSelectionChangeEnabled = true;
        private DateTime lastSelectionChangeTime = DateTime.MinValue;
        private const int DoubleClickThreshold = 500;
        /// <summary>
        /// The explorer and the Inspectors collection are kept in fields because their events are
        /// subscribed at startup; a COM wrapper held only in a local can be collected, and then its
        /// handlers stop firing.
        /// </summary>
        private Outlook.Explorer activeExplorer;
        private Outlook.Inspectors inspectors;
        private bool isProcessing;
        private bool isProcessingWarning;
        private bool hasDisplayedWarning;
        private bool isWarningMessageShown;
        private bool isUrlFormOpen;
        private Form urlForm;
        private Form aiResultForm;
        private List<UrlInfo> currentUrls;
        private string lastProcessedEmailId;
        private CancellationTokenSource screenshotCancellationTokenSource;

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // Registered first, so every later call, the trial check included, can already have
            // assemblies resolved by CurrentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            TrialManager.InitializeLicenseStatus();
            ShowTrialStatus();

            activeExplorer = this.Application.ActiveExplorer();
            activeExplorer.SelectionChange += new Outlook.ExplorerEvents_10_SelectionChangeEventHandler(Explorer_SelectionChange);
            inspectors = this.Application.Inspectors;
            inspectors.NewInspector += new Outlook.InspectorsEvents_NewInspectorEventHandler(Inspectors_NewInspector);
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            ScreenshotHelper.DisposeBrowser();
        }

        private object warningLock = new object();
        private DateTime lastSpamWarningTime = DateTime.MinValue;
        private DateTime lastVirusWarningTime = DateTime.MinValue;
        private DateTime lastProcessedTime = DateTime.MinValue;
        private DateTime lastUrlFormDisplayTime = DateTime.MinValue;
        private Dictionary<string, string> disabledLinks = new Dictionary<string, string>();
        private Dictionary<string, bool> disabledEmailIds = new Dictionary<string, bool>();
        /// <summary>
        /// Type.Missing is what COM interop expects for an optional argument that is left out.
        /// </summary>
        private object missing = Type.Missing;

        // 檢查 RAR 壓縮檔是否包含可執行文件
        private bool IsRarAndContainsExecutable(string filePath)
        {
            // Any failure, such as a file that is not a RAR archive or cannot be read, ends in the
            // empty catch and gives false.
            try
            {
                using (var archive = SharpCompress.Archives.Rar.RarArchive.OpenArchive(filePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Entries up to 2 * 1024 * 1024 = 2,097,152 bytes are always checked. A
                        // larger one, say a 3 MB setup.exe, is checked only while the ribbon's
                        // IsScanLargeAttachmentsEnabled is on. Folder entries are skipped.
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
                // ZipFile.OpenRead reads ZIP only; any other format throws, and the catch gives
                // false.
                using (var archive = System.IO.Compression.ZipFile.OpenRead(filePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        if (entry.Length <= 2 * 1024 * 1024 || Ribbon.Instance.IsScanLargeAttachmentsEnabled())
                        {
                            // entry.Name has no folder part, and EndsWith here compares
                            // case-sensitively, so only lower-case .js and .vbs endings pass this
                            // test.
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

        /// <summary>
        /// Unlike the check above, this one has no size limit and no script endings; a folder entry
        /// has an empty Name.
        /// </summary>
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

        private partial class UrlInfo
        {
            public string Url { get; set; }
            public string VisibleText { get; set; }
            public bool HasMismatch { get; set; }
        }

        public partial class WindowWrapper
        {
            private readonly IntPtr _hwnd;
        }

        public partial class ScreenshotHelper
        {
            /// <summary>
            /// Static, so one browser and its lock are shared by every use of ScreenshotHelper in
            /// the process.
            /// </summary>
            private static readonly object _browserLock = new object();
            private static IBrowser _browser;
            private static string chromeExePath;
            private static string logFilePath;
        }
    }
}
