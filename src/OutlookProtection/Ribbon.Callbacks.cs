/*
 * Implements the ribbon callbacks that Office invokes by name for the add-in's custom tab: tab
 * visibility, license activation and purchase buttons, an enable/disable checkbox pair, a
 * large-attachment scan toggle and an exclusions dialog. State lives in instance fields mirrored
 * to a per-user registry key. Ribbon_Load reads that key through LoadState, and each persisted
 * change goes through SaveState, which rewrites all stored values together. Handlers check
 * TrialManager before changing anything and refuse without a license or a usable trial. The static
 * Instance gives other code the live object's getters, such as IsScriptEnabled and
 * GetExcludedDomains.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using Microsoft.Office.Core;
using System.Reflection;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace OutlookProtection
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class Ribbon : IRibbonExtensibility
    {
        /// <summary>
        /// Null until Office calls Ribbon_Load, so every use is null-guarded.
        /// </summary>
        private IRibbonUI ribbonUI;
        /// <summary>
        /// isScriptEnabled is the master flag. isEnableChecked mirrors it and isDisableChecked
        /// holds its negation; they are the pressed states of the two checkboxes.
        /// </summary>
        private bool isScriptEnabled = true;
        private bool isEnableChecked = true;
        private bool isDisableChecked = false;
        /// <summary>
        /// Only this scan flag is read from and written to the registry; the next three are only
        /// initialized here.
        /// </summary>
        private bool isScanLargeAttachmentsEnabled = true;
        private bool isScanOfficeFilesEnabled = true;
        private bool isScanOtherFilesEnabled = true;
        private bool isScanVideoFilesEnabled = true;
        /// <summary>
        /// Edited through the exclusions dialog and stored in the registry as a single comma-joined
        /// string.
        /// </summary>
        private List<string> excludedDomains = new List<string>();
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER, so every persisted setting is per Windows user.
        /// </summary>
        private const string RegistryPath = @"Software\ALVOVIO\OutlookProtection\RibbonSettings";
        private bool isTrialInitialized = false;
        /// <summary>
        /// Set by both the constructor and Ribbon_Load, so it refers to the most recently created
        /// or loaded instance.
        /// </summary>
        public static Ribbon Instance { get; private set; }

        public Ribbon()
        {
            Instance = this;
        }

        /// <summary>
        /// Makes Office re-read every callback; does nothing before Ribbon_Load has stored
        /// ribbonUI.
        /// </summary>
        public void RefreshRibbon()
        {
            ribbonUI?.Invalidate();
        }

        #region Ribbon Callbacks
        /// <summary>
        /// onLoad callback: keeps the IRibbonUI for later invalidation, then loads persisted state
        /// so the first getPressed calls see saved values.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            this.ribbonUI = ribbonUI;
            Instance = this;

            LoadState();
        }

        /// <summary>
        /// A missing IsScriptEnabled value counts as a first run: defaults are applied and written
        /// back at once. Stored values are compared with "1", which matches the DWORD 1 from
        /// SaveState once converted by ToString. For example, a stored 0 yields script off with
        /// only chkDisable pressed.
        /// </summary>
        private void LoadState()
        {
            try
            {
                // Load from registry
                var savedState = GetRegistryValue("IsScriptEnabled", RegistryPath);
                if (string.IsNullOrEmpty(savedState))
                {
                    isScriptEnabled = true;
                    isEnableChecked = true;
                    isDisableChecked = false;

                    // Force save default state to registry
                    SaveState();
                }
                else
                {
                    isScriptEnabled = savedState == "1";
                    isEnableChecked = isScriptEnabled;
                    isDisableChecked = !isScriptEnabled;
                }

                var scanLargeState = GetRegistryValue("IsScanLargeAttachmentsEnabled", RegistryPath);
                // A missing value leaves the field at its current value instead of forcing a
                // default.
                if (!string.IsNullOrEmpty(scanLargeState)) isScanLargeAttachmentsEnabled = scanLargeState == "1";

                // Load special settings from registry
                excludedDomains = new List<string>((
                    GetRegistryValue("ExcludedDomains", RegistryPath)?.Split(',')
                    ?? Array.Empty<string>()));
            }
            catch (Exception ex)
            {
                // Set to defaults if fails
                isScriptEnabled = true;
                isEnableChecked = true;
                isDisableChecked = false;

                // Try to save default state again
                try
                {
                    // Any failure here is ignored, so the in-memory defaults stay in effect and
                    // nothing propagates to Office.
                    SaveState();
                }
                catch (Exception save_ex)
                {
                }
            }
        }

        /// <summary>
        /// Creates the subkey if needed, then stores the value as a string.
        /// </summary>
        private static void SaveRegistryValue(string keyName, string value, string subKey)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                key.SetValue(keyName, value);
            }
        }

        /// <summary>
        /// Returns null when the subkey or value is absent; otherwise it returns the value's
        /// ToString form, so a DWORD 1 reads as "1".
        /// </summary>
        private static string GetRegistryValue(string keyName, string subKey)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(subKey))
            {
                return key?.GetValue(keyName)?.ToString();
            }
        }

        /// <summary>
        /// Shorthand overloads fixed to RegistryPath.
        /// </summary>
        private static string GetRegistryValue(string keyName) => GetRegistryValue(keyName, RegistryPath);

        private static void SetRegistryValue(string keyName, string value) => SaveRegistryValue(keyName, value, RegistryPath);


        /// <summary>
        /// getVisible for the custom tab. When unlicensed, the result comes from UpdateTrialUsage,
        /// which therefore runs each time Office evaluates visibility; when licensed, || skips that
        /// call.
        /// </summary>
        public bool CustomTabOutlookSecurity_GetVisible(IRibbonControl control)
        {
            return TrialManager.IsLicensed() || TrialManager.UpdateTrialUsage();
        }

        /// <summary>
        /// Returns early if already licensed. Blank or whitespace input cancels, including a
        /// cancelled prompt, since InputBox then returns an empty string. Success needs both the
        /// ActivateLicense result and IsLicensed to be true, after which the whole ribbon is
        /// invalidated so getVisible and the other callbacks are re-evaluated.
        /// </summary>
        public async void btnActivate_OnAction(IRibbonControl control)
        {
            if (TrialManager.IsLicensed())
            {
                MessageBox.Show("App is already activated.", "Activation Status",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string key = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter your activation key:",
                "Activate License",
                "");

            if (string.IsNullOrWhiteSpace(key))
                return;

            bool success = await TrialManager.ActivateLicense(key);

            if (success && TrialManager.IsLicensed())
            {
                MessageBox.Show("License activated successfully!", "Success",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                ribbonUI?.Invalidate();
            }
            else
            {
                MessageBox.Show("Invalid key or activation failed. Please check the key and try again.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Launches the pricing page through the shell so the default browser handles it; any
        /// launch failure only shows a message box.
        /// </summary>
        public void btnPurchase_OnAction(IRibbonControl control)
        {
            try
            {
                string purchaseUrl = "https://www.tormevo.com/pricing";
                Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = purchaseUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to open payment page. Please check your internet connection.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Read by other components through Instance; reflects the last loaded or toggled state.
        /// </summary>
        public bool IsScriptEnabled()
        {
            return isScriptEnabled;
        }

        public bool IsScanLargeAttachmentsEnabled() => isScanLargeAttachmentsEnabled;
        public bool IsScanOfficeFilesEnabled() => isScanOfficeFilesEnabled;
        public bool IsScanOtherFilesEnabled() => isScanOtherFilesEnabled;
        public bool IsScanVideoFilesEnabled() => isScanVideoFilesEnabled;
        /// <summary>
        /// ToArray hands out a new array, so callers cannot alter the stored list.
        /// </summary>
        public string[] GetExcludedDomains() => excludedDomains.ToArray();

        public void ExampleMethod()
        {
        }

        /// <summary>
        /// Same flow as btnActivate_OnAction, but only null or empty input cancels; a
        /// whitespace-only key is still sent to ActivateLicense.
        /// </summary>
        public async void btnActivateLicense_Click(IRibbonControl control)
        {
            if (TrialManager.IsLicensed())
            {
                MessageBox.Show(
                    "The current version is already licensed.\n" +
                    "No activation is required.",
                    "Already Licensed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            string key = Microsoft.VisualBasic.Interaction.InputBox(
                "Enter activation key:",
                "Activate License",
                "");

            if (string.IsNullOrEmpty(key))
                return;

            bool success = await TrialManager.ActivateLicense(key);
            if (success && TrialManager.IsLicensed())
            {
                MessageBox.Show(
                    "License activated successfully!\n\n" +
                    "Thank you for purchasing.\n\n" +
                    "The app is now fully licensed with no restrictions.",
                    "Activation Successful",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                if (ribbonUI != null)
                {
                    ribbonUI.Invalidate();
                }
            }
            else
            {
                MessageBox.Show(
                    "Invalid key or activation failed.\n" +
                    "Please check the key and try again.",
                    "Activation Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// getPressed callbacks return cached flags; Office calls them again after
        /// InvalidateControl.
        /// </summary>
        public bool chkEnable_GetPressed(IRibbonControl control)
        {
            return isEnableChecked;
        }

        /// <summary>
        /// Without a license or valid trial, it warns and invalidates the controls so Office
        /// re-reads the unchanged flags and the click is visually undone. Pressing sets the script
        /// on and clears the disable box. Unpressing changes no flag, yet state is still saved and
        /// both boxes are refreshed, so the box shows pressed again.
        /// </summary>
        public void chkEnable_OnAction(IRibbonControl control, bool pressed)
        {
            try
            {
                // Check if the trial period is over
                if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid())
                {
                    MessageBox.Show(
                        "Trial period has expired.\n" +
                        "Please purchase and activate a license to use this feature.",
                        "Trial Expired",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    // Restore previous state
                    ribbonUI?.InvalidateControl("chkEnable");
                    ribbonUI?.InvalidateControl("chkDisable");
                    ribbonUI?.InvalidateControl("chkScanLargeAttachments");
                    return;
                }

                if (pressed)
                {
                    isEnableChecked = true;
                    isDisableChecked = false;
                    isScriptEnabled = true;
                    MessageBox.Show("Script has been enabled.", "Outlook Security");
                }

                SaveState();
                if (ribbonUI != null)
                {
                    ribbonUI.InvalidateControl("chkEnable");
                    ribbonUI.InvalidateControl("chkDisable");
                }
            }
            catch (Exception ex)
            {
            }
        }

        public bool chkDisable_GetPressed(IRibbonControl control)
        {
            return isDisableChecked;
        }

        /// <summary>
        /// Mirrors chkEnable_OnAction: pressing turns the script off and clears the enable box; the
        /// trial-expired path refreshes only the two checkboxes.
        /// </summary>
        public void chkDisable_OnAction(IRibbonControl control, bool pressed)
        {
            try
            {
                // Check if the trial period is over
                if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid())
                {
                    MessageBox.Show(
                        "Trial period has expired.\n" +
                        "Please purchase and activate a license to use this feature.",
                        "Trial Expired",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    // Restore previous state
                    ribbonUI?.InvalidateControl("chkEnable");
                    ribbonUI?.InvalidateControl("chkDisable");
                    return;
                }

                if (pressed)
                {
                    isDisableChecked = true;
                    isEnableChecked = false;
                    isScriptEnabled = false;
                    MessageBox.Show("Script has been disabled.", "Outlook Security");
                }

                SaveState();
                if (ribbonUI != null)
                {
                    ribbonUI.InvalidateControl("chkEnable");
                    ribbonUI.InvalidateControl("chkDisable");
                }
            }
            catch (Exception ex)
            {
            }
        }


        public bool chkScanLargeAttachments_GetPressed(IRibbonControl control)
        {
            return isScanLargeAttachmentsEnabled;
        }

        /// <summary>
        /// Gated by UpdateTrialUsage instead of the license and trial pair. On false the click is
        /// dropped with no message and no state change; otherwise the pressed state is stored and
        /// persisted.
        /// </summary>
        public void chkScanLargeAttachments_Click(IRibbonControl control, bool pressed)
        {
            // Check trial status
            if (!TrialManager.UpdateTrialUsage())
            {
                return;
            }

            isScanLargeAttachmentsEnabled = pressed;
            SaveState();
        }


        /// <summary>
        /// Opens the editor only with a license or valid trial; any exception from the dialog is
        /// swallowed.
        /// </summary>
        public void btnManageExclusions_Click(IRibbonControl control)
        {
            try
            {
                // Check if the trial period is over
                if (!TrialManager.IsLicensed() && !TrialManager.IsTrialValid())
                {
                    MessageBox.Show(
                        "Trial period has expired.\n" +
                        "Please purchase and activate a license to use this feature.",
                        "Trial Expired",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                OpenExclusionsForm();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The dialog receives the current list. Only an OK result replaces excludedDomains with
        /// form.UpdatedDomains and saves it, so Cancel keeps the old list.
        /// </summary>
        private void OpenExclusionsForm()
        {
            using (var form = new ExclusionsForm(excludedDomains))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    excludedDomains = form.UpdatedDomains;
                    SaveState();
                }
            }
        }

        /// <summary>
        /// Rewrites all persisted fields in one key session: booleans as DWORD 1 or 0, and domains
        /// comma-joined, so a.com and b.org become "a.com,b.org". Failures are swallowed, so
        /// callers cannot tell whether the write succeeded.
        /// </summary>
        private void SaveState()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue("IsScriptEnabled", isScriptEnabled ? 1 : 0);
                    key.SetValue("IsEnableChecked", isEnableChecked ? 1 : 0);
                    key.SetValue("IsDisableChecked", isDisableChecked ? 1 : 0);
                    key.SetValue("IsScanLargeAttachmentsEnabled", isScanLargeAttachmentsEnabled ? 1 : 0);
                    key.SetValue("ExcludedDomains", string.Join(",", excludedDomains));
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Scans the manifest resource names with a case-insensitive comparison and returns the
        /// first match's full text, or null if no name matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Checks TrialManager.CachedLicenseStatus rather than calling IsLicensed. It asks for
        /// confirmation before opening the pricing page, and only a Yes answer launches it.
        /// </summary>
        public void btnPurchaseLicense_Click(IRibbonControl control)
        {
            if (TrialManager.CachedLicenseStatus)
            {
                MessageBox.Show(
                    "The current version is already licensed.\n" +
                    "No purchase is required.",
                    "Already Licensed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            var result = MessageBox.Show(
                "Complete your purchase on the website.\n\n" +
                "After successful payment, return here and click " +
                "'Activate License' to enter your key.\n\n" +
                "Would you like to open the purchase page now?",
                "Purchase License",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (result == DialogResult.Yes)
            {
                try
                {
                    string purchaseUrl = "https://www.tormevo.com/pricing";
                    Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = purchaseUrl,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Unable to open payment page. " +
                        "Please check your internet connection.",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
        }
    }
}
