// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which exists only where Outlook is
// installed. It holds the members the add-in calls; the stand-in Outlook program (stubs/Outlook) fills it with
// mails read from .eml files and raises its events. Every Application joins the one running session, as a
// `new Application()` does inside Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private static readonly Explorer explorer = new Explorer();
        private static readonly Inspectors inspectors = new Inspectors();
        private static readonly NameSpace session = new NameSpace();

        public Explorer ActiveExplorer() => explorer;
        public Inspector ActiveInspector() => inspectors.Active;
        public Inspectors Inspectors => inspectors;
        public NameSpace Session => session;

        /// <summary>Calls each handler alone and keeps what it throws from the caller, as COM does.</summary>
        internal static void Raise(Delegate handlers, params object[] args)
        {
            foreach (var handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler.DynamicInvoke(args); }
                catch (System.Exception ex) { Trace.WriteLine("Add-in handler failed: " + ex.InnerException?.Message); }
            }
        }
    }

    public class NameSpace
    {
        public Recipient CurrentUser { get; } = new Recipient();
    }

    public class Recipient
    {
        public AddressEntry AddressEntry { get; } = new AddressEntry();
    }

    public class AddressEntry
    {
        private readonly ExchangeUser user = new ExchangeUser();
        public ExchangeUser GetExchangeUser() => user;
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; } = "";
    }

    public class Explorer
    {
        public Selection Selection { get; private set; } = new ItemSelection(new object[0]);
        /// <summary>
        /// Always null in this stub, unlike Outlook, which gives the item being composed inline in
        /// the reading pane, or null when there is none.
        /// </summary>
        public object ActiveInlineResponse => null;
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;
        public event EventHandler Activated;

        public void Activate() => Activated?.Invoke(this, EventArgs.Empty);

        /// <summary>Host side: the user selected these items in the mail list.</summary>
        public void Select(params object[] items)
        {
            Selection = new ItemSelection(items);
            Application.Raise(SelectionChange);
        }
    }

    public class Inspector
    {
        public Inspector(object item) { CurrentItem = item; }
        public object CurrentItem { get; }
    }

    public class Inspectors
    {
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;
        internal Inspector Active { get; private set; }

        /// <summary>Host side: an item opened in its own window.</summary>
        public Inspector Open(object item)
        {
            Active = new Inspector(item);
            Application.Raise(NewInspector, Active);
            return Active;
        }

        public void Close(Inspector inspector)
        {
            if (Active == inspector) Active = null;
        }
    }

    public class MailItem
    {
        public string EntryID { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string HTMLBody { get; set; }
        public string SenderEmailAddress { get; set; }
        public string MessageClass { get; set; } = "IPM.Note";
        public bool Sent { get; set; }
        public Attachments Attachments { get; } = new Attachments();
        public event EventHandler Saved;
        public event EventHandler Deleted;

        /// <summary>
        /// Save here only raises the stub's Saved event and stores nothing, unlike Outlook, whose
        /// Save writes the item to its store.
        /// </summary>
        public void Save() => Saved?.Invoke(this, EventArgs.Empty);
        public void Delete() => Deleted?.Invoke(this, EventArgs.Empty);
    }

    public class Attachments : IEnumerable
    {
        private readonly List<Attachment> items = new List<Attachment>();

        public void Add(string fileName, byte[] content) => items.Add(new ItemAttachment(fileName, content));
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    internal class ItemAttachment : Attachment
    {
        private readonly byte[] content;

        public ItemAttachment(string fileName, byte[] content)
        {
            FileName = fileName;
            this.content = content;
        }

        public string FileName { get; }
        public int Size => content.Length;
        public void SaveAsFile(string Path) => File.WriteAllBytes(Path, content);
    }

    internal class ItemSelection : Selection
    {
        private readonly object[] items;
        public ItemSelection(object[] items) { this.items = items; }
        public int Count => items.Length;
        public object this[object Index] => items[Convert.ToInt32(Index) - 1];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
