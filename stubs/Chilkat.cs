// Stand-in for the commercial Chilkat mail library, which no registry serves: only the members
// that AirCatch calls, with the MIME work handed on to MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Chilkat
{
    public class MailMan
    {
        // No unlock code is known to the stand-in; Email works regardless, as in the locked trial.
        public bool UnlockComponent(string UnlockCode)
        {
            // This always returns false, whereas Chilkat's MailMan returns true for a valid unlock
            // code.
            return false;
        }
    }

    public class Email
    {
        private MimeMessage message = new MimeMessage();
        private List<MimePart> attachments = new List<MimePart>();
        private List<MimePart> related = new List<MimePart>();

        public bool LoadEml(string FileName)
        {
            try
            {
                message = MimeMessage.Load(FileName);
                attachments = message.Attachments.OfType<MimePart>().ToList();
                related.Clear();
                // Related items are the inline parts of a multipart/related body, its root aside.
                var iter = new MimeIterator(message);
                while (iter.MoveNext())
                {
                    var rel = iter.Parent as MultipartRelated;
                    var part = iter.Current as MimePart;
                    if (rel != null && part != null && part != rel.Root && !part.IsAttachment)
                        related.Add(part);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string Subject => message.Subject ?? "";
        public string FromAddress => message.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? "";
        public int NumTo => message.To.Mailboxes.Count();
        public string GetToAddr(int index) => message.To.Mailboxes.ElementAt(index).Address;

        public int NumAttachments => attachments.Count;
        public string GetAttachmentFilename(int index) => attachments[index].FileName;
        public void SetAttachmentFilename(int index, string FileName) => attachments[index].FileName = FileName;
        public bool SaveAttachedFile(int index, string Folder) => Save(attachments[index], Folder);

        public int NumRelatedItems => related.Count;
        public string GetRelatedFilename(int index) => related[index].FileName;
        public void SetRelatedFilename(int index, string FileName) => related[index].FileName = FileName;
        public bool SaveRelatedItem(int index, string Folder) => Save(related[index], Folder);

        public bool HasHtmlBody() => message.HtmlBody != null;
        public string GetHtmlBody() => message.HtmlBody;
        public bool HasPlainTextBody() => message.TextBody != null;
        public string GetPlainTextBody() => message.TextBody;

        private static bool Save(MimePart part, string Folder)
        {
            try
            {
                using (var stream = File.Create(Path.Combine(Folder, part.FileName)))
                    part.Content.DecodeTo(stream);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
