using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OutlookStandIn;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookProtection.Tests
{
    /// <summary>
    /// One stand-in Outlook with the add-in loaded, for the whole run (the add-in's Globals are set once a
    /// process). Its window lives on one UI thread; tests run their steps there through Run.
    /// </summary>
    public sealed class OutlookFixture : IDisposable
    {
        private readonly Thread uiThread;
        private int mailCount;

        public OutlookFixture()
        {
            var ready = new ManualResetEventSlim();
            uiThread = new Thread(() =>
            {
                Window = new OutlookWindow(new Outlook.MailItem[0], "bob@corp.example");
                Window.Shown += (s, e) => ready.Set();
                Application.Run(Window);
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            ready.Wait();
            StartupDialogs = Run(() => Dialogs.Answer(() => Window.LoadAddIn(), f => null));
        }

        public OutlookWindow Window { get; private set; }
        public List<string> StartupDialogs { get; }
        public object AddIn => Window.AddIn;
        public object Ribbon => Window.AddIn.RibbonObject;

        public T Run<T>(Func<T> step)
        {
            T result = default(T);
            System.Exception failure = null;
            Window.Invoke(new Action(() => { try { result = step(); } catch (System.Exception ex) { failure = ex; } }));
            if (failure != null) throw new Exception("UI step failed", failure);
            return result;
        }

        public void Run(Action step) => Run(() => { step(); return 0; });

        /// <summary>A received mail with a name of its own, so the add-in's same-mail pause does not skip it.</summary>
        public Outlook.MailItem Mail(string subject, string html = null, string body = "", string sender = "alice@shop.example")
        {
            var mail = new Outlook.MailItem
            {
                EntryID = $"mail{Interlocked.Increment(ref mailCount)}.eml", Subject = subject, Body = body,
                HTMLBody = html, SenderEmailAddress = sender, Sent = true
            };
            Run(() => Window.AddMail(mail));
            return mail;
        }

        /// <summary>A mail of the README's example folder, read as the stand-in reads it.</summary>
        public Outlook.MailItem Sample(string fileName)
        {
            var mail = MailFolder.ReadMail(Path.Combine(Root, "samples", fileName));
            Run(() => Window.AddMail(mail));
            return mail;
        }

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "OutlookProtection.sln"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>Selects the mail as a user does and waits until the add-in's delayed windows have come.</summary>
        public List<string> Select(Outlook.MailItem mail, Func<Form, string> answer = null)
        {
            return Run(() => Dialogs.Answer(() => { Window.Select(mail); Dialogs.Pump(800); }, answer ?? (f => null)));
        }

        public Form OpenForm(string title) =>
            Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Visible);

        /// <summary>Calls a private member of the add-in's classes, as the add-in itself does.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static object Property(object target, string name) => target.GetType().GetProperty(name).GetValue(target);

        public static object Field(object target, string name) =>
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

        public void Dispose()
        {
            Window.Invoke(new Action(() => Window.Close()));
            uiThread.Join(10000);
        }
    }

    [CollectionDefinition("Outlook")]
    public class OutlookCollection : ICollectionFixture<OutlookFixture> { }

    /// <summary>Answers the modal dialogs that a step opens, with a WinForms timer that ticks inside their loops.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// Runs the step; each modal dialog it opens is recorded as "title: text" and answered: answer returns the
        /// button to press (an input box gets "text|button"), null to close it, or "" when it acted itself.
        /// </summary>
        public static List<string> Answer(Action step, Func<Form, string> answer)
        {
            var seen = new List<string>();
            var handled = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !handled.Contains(f)).ToList())
                    {
                        handled.Add(form);
                        seen.Add(form.Text + ": " + string.Join(" ", Texts(form)));
                        string reply = answer(form);
                        if (reply == null) form.Close();
                        if (string.IsNullOrEmpty(reply)) continue;
                        var parts = reply.Split('|');
                        if (parts.Length == 2) Controls(form).OfType<TextBox>().First().Text = parts[0];
                        Press(form, parts.Last());
                    }
                };
                timer.Start();
                step();
                Pump(200);
            }
            return seen;
        }

        public static void Pump(int milliseconds)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 20000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition()) { if (DateTime.Now > end) return false; Application.DoEvents(); Thread.Sleep(20); }
            return true;
        }

        public static void Press(Form form, string button) =>
            Controls(form).OfType<Button>().First(b => b.Text.Replace("&", "") == button).PerformClick();

        public static IEnumerable<Control> Controls(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        /// <summary>The texts a dialog shows; a Mono MessageBox paints its text instead of holding a Label.</summary>
        public static IEnumerable<string> Texts(Control root)
        {
            var message = root.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(root);
            return message != null ? new[] { (string)message }
                : Controls(root).Where(c => !(c is Button) && !string.IsNullOrEmpty(c.Text)).Select(c => c.Text);
        }
    }
}
