// Part of the Outlook stand-in program: reads .eml files into the stand-in's MailItems.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    public static class MailFolder
    {
        public static List<Outlook.MailItem> Read(string folder)
        {
            return Directory.GetFiles(folder, "*.eml").OrderBy(f => f).Select(ReadMail).ToList();
        }

        public static Outlook.MailItem ReadMail(string path)
        {
            var message = MimeMessage.Load(path);
            // EntryID is the file name here; Outlook generates its own ID for each item.
            var mail = new Outlook.MailItem
            {
                EntryID = Path.GetFileName(path),
                Subject = message.Subject,
                HTMLBody = message.HtmlBody,
                Body = message.TextBody ?? TextOf(message.HtmlBody),
                SenderEmailAddress = message.From.Mailboxes.FirstOrDefault()?.Address ?? "",
                Sent = true
            };
            // Attached messages are not MimeParts, so they are dropped here, unlike Outlook, which
            // lists them as attachments.
            foreach (var part in message.Attachments.OfType<MimePart>())
            {
                using (var content = new MemoryStream())
                {
                    part.Content.DecodeTo(content);
                    mail.Attachments.Add(part.FileName, content.ToArray());
                }
            }
            return mail;
        }

        /// <summary>The text Outlook shows as Body for a mail that has only an HTML part.</summary>
        private static string TextOf(string html)
        {
            var document = new HtmlAgilityPack.HtmlDocument();
            document.LoadHtml(html ?? "");
            return System.Net.WebUtility.HtmlDecode(document.DocumentNode.InnerText);
        }
    }
}
