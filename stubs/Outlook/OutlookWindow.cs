// Part of the Outlook stand-in program: the main window. It shows the add-in's ribbon tab, the mail list and a
// reading pane, raises SelectionChange and NewInspector, and calls the ribbon's callbacks by the names its XML
// gives. What a callback or handler throws is caught and logged, as COM does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    public class OutlookWindow : Form
    {
        private readonly Outlook.Application application = new Outlook.Application();
        private readonly FlowLayoutPanel ribbonTab = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Visible = false };
        /// <summary>
        /// MultiSelect is off, so only one mail is selected at a time; Outlook lets several be
        /// selected together.
        /// </summary>
        private readonly ListView mailList = new ListView { Dock = DockStyle.Left, Width = 480, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly TextBox readingPane = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private readonly Dictionary<string, CheckBox> pressedControls = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, XElement> controls = new Dictionary<string, XElement>();
        private XElement tab;
        private Outlook.MailItem shownMail;

        public OutlookWindow(IEnumerable<Outlook.MailItem> mails, string currentUserAddress)
        {
            Text = "Outlook (stand-in)";
            Size = new Size(1200, 700);
            application.Session.CurrentUser.AddressEntry.GetExchangeUser().PrimarySmtpAddress = currentUserAddress;
            application.ActiveExplorer().Activated += (s, e) => Activate();
            mailList.Columns.Add("From", 180);
            mailList.Columns.Add("Subject", 280);
            foreach (var mail in mails) AddMail(mail);
            mailList.ItemSelectionChanged += (s, e) => { if (e.IsSelected) Select((Outlook.MailItem)e.Item.Tag); };
            mailList.ItemActivate += (s, e) => { if (mailList.SelectedItems.Count > 0) Open((Outlook.MailItem)mailList.SelectedItems[0].Tag); };
            Controls.Add(readingPane);
            Controls.Add(mailList);
            Controls.Add(ribbonTab);
            FormClosed += (s, e) => AddIn?.RunShutdown();
        }

        public OutlookAddInBase AddIn { get; private set; }
        public IEnumerable<Outlook.MailItem> Mails => mailList.Items.Cast<ListViewItem>().Select(i => (Outlook.MailItem)i.Tag);
        public string ReadingPaneText => readingPane.Text;
        public bool TabVisible => ribbonTab.Visible;
        public IEnumerable<string> ControlIds => controls.Keys;

        /// <summary>Loads the add-in as Outlook does: create, initialize, ask for the ribbon, start.</summary>
        public void LoadAddIn()
        {
            AddIn = Factory.CreateAddIn(typeof(OutlookProtection.Ribbon).Assembly, application);
            AddIn.RunInitialize();
            // Only the Explorer ribbon is requested here; Outlook also calls GetCustomUI for each
            // inspector ribbon when a mail opens in its own window.
            var customUI = XDocument.Parse(AddIn.RequestRibbon("Microsoft.Outlook.Explorer")).Root;
            XNamespace ns = customUI.Name.Namespace;
            // Only the first tab of the XML is built.
            tab = customUI.Descendants(ns + "tab").First();
            foreach (var element in tab.Descendants().Where(e => e.Attribute("id") != null && e.Name != ns + "group"))
                AddControl(element);
            Call((string)customUI.Attribute("onLoad"), new RibbonUI(Invalidate));
            Invalidate(null);
            AddIn.RunStartup();
        }

        public void Select(Outlook.MailItem mail)
        {
            ShowMail(mail);
            application.ActiveExplorer().Select(mail);
        }

        public void Open(Outlook.MailItem mail)
        {
            var window = new Form { Text = mail.Subject, Size = new Size(700, 500) };
            window.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Text = Describe(mail) });
            window.Show(this);
            var inspector = application.Inspectors.Open(mail);
            window.FormClosed += (s, e) => application.Inspectors.Close(inspector);
        }

        /// <summary>A click on a ribbon control: a check box or toggle button passes its new state.</summary>
        public void ClickControl(string id, bool? pressed = null)
        {
            var element = controls[id];
            var control = new RibbonControl((string)element.Attribute("id"), (string)element.Attribute("tag"));
            if (pressed.HasValue) Call((string)element.Attribute("onAction"), control, pressed.Value);
            else Call((string)element.Attribute("onAction"), control);
        }

        public bool IsPressed(string id) => pressedControls[id].Checked;

        public void AddMail(Outlook.MailItem mail)
        {
            var item = new ListViewItem(new[] { mail.SenderEmailAddress, mail.Subject }) { Tag = mail };
            mail.Saved += (s, e) => { if (shownMail == mail) ShowMail(mail); };
            mail.Deleted += (s, e) => { mailList.Items.Remove(item); readingPane.Clear(); };
            mailList.Items.Add(item);
        }

        private void AddControl(XElement element)
        {
            string id = (string)element.Attribute("id");
            string label = (string)element.Attribute("label") ?? id;
            controls[id] = element;
            if (element.Name.LocalName == "button")
            {
                var button = new Button { Text = label, AutoSize = true };
                button.Click += (s, e) => ClickControl(id);
                ribbonTab.Controls.Add(button);
                return;
            }
            // Any control that is not a button, whatever its element, becomes a check box here.
            var box = new CheckBox { Text = label, AutoSize = true };
            if (element.Name.LocalName == "toggleButton") box.Appearance = Appearance.Button;
            box.Click += (s, e) => ClickControl(id, box.Checked);
            pressedControls[id] = box;
            ribbonTab.Controls.Add(box);
        }

        /// <summary>IRibbonUI.Invalidate (null) or InvalidateControl (id): ask the get callbacks again.</summary>
        private void Invalidate(string id)
        {
            // Only the tab's getVisible and each control's getPressed are asked again; Outlook
            // asks every get callback, such as getLabel and getEnabled.
            if (id == null && tab.Attribute("getVisible") != null)
                ribbonTab.Visible = Call((string)tab.Attribute("getVisible"), new RibbonControl((string)tab.Attribute("id"), null)) as bool? ?? true;
            foreach (var pair in pressedControls.Where(p => id == null || p.Key == id))
            {
                string getPressed = (string)controls[pair.Key].Attribute("getPressed");
                if (getPressed != null)
                    pair.Value.Checked = Call(getPressed, new RibbonControl(pair.Key, (string)controls[pair.Key].Attribute("tag"))) as bool? ?? false;
            }
        }

        private object Call(string callback, params object[] args)
        {
            try
            {
                return AddIn.RibbonObject.GetType().GetMethod(callback).Invoke(AddIn.RibbonObject, args);
            }
            catch (TargetInvocationException ex)
            {
                Trace.WriteLine($"Ribbon callback {callback} failed: {ex.InnerException?.Message}");
                return null;
            }
        }

        private void ShowMail(Outlook.MailItem mail)
        {
            shownMail = mail;
            readingPane.Text = Describe(mail);
        }

        private static string Describe(Outlook.MailItem mail) =>
            $"Subject: {mail.Subject}\r\nFrom: {mail.SenderEmailAddress}\r\n\r\n{(string.IsNullOrEmpty(mail.HTMLBody) ? mail.Body : mail.HTMLBody)}";

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id, string tag) { Id = id; Tag = tag; }
            public string Id { get; }
            public string Tag { get; }
        }
    }
}
