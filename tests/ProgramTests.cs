/*
 * Runs the email program's own Main end to end against a local netDumbster SMTP server and checks
 * both what it logs and what it sends. Each test writes an HTML template, job files and a list
 * file naming those jobs into its own temporary folder. It then calls Run with a list= argument
 * and sometimes path= or password=. Run returns only the log text from that run, and Parse turns
 * each received message back into a MimeKit message so its headers, body and attached parts can be
 * checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;
using netDumbster.smtp;
using Xunit;

// Main keeps its state in static fields, and every list line costs 30 s.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace satin_html_email.Tests
{
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it with all its files.
        /// </summary>
        String dir = Directory.CreateTempSubdirectory("satin-html-email").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static SimpleSmtpServer StartServer(Int32 port)
        {
            // Binds to loopback on a fixed port (25 or 587), so two servers on one port cannot
            // coexist.
            return Configuration.Configure().WithAddress(IPAddress.Loopback).WithPort(port).Build();
        }

        String Write(String name, String text)
        {
            String file = Path.Combine(dir, name);
            File.WriteAllText(file, text);
            return file;
        }

        // Runs the program's own Main with a user's arguments and returns what this run logged.
        static String Run(params String[] args)
        {
            String log = Path.Combine(AppContext.BaseDirectory, "email-html.txt");
            // Length of the log before the run: if the log already holds 120 characters,
            // Substring(120) below yields just the lines this run appended.
            Int32 before = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            // The String[] is wrapped in an object[] so Main receives it as its single argument
            // rather than as spread values.
            Assembly.Load("satin-html-email").GetType("satin_html_email.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
            return File.ReadAllText(log).Substring(before);
        }

        static MimeMessage Parse(SmtpMessage mail)
        {
            return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data)));
        }

        [Fact]
        public void BatchSendsEachJobAndGoesOnPastABlankLine()
        {
            using SimpleSmtpServer server = StartServer(25);
            // With no arguments Main logs that no list is given and sends nothing.
            Assert.Contains("No List file specified", Run());
            Assert.Equal(0, server.ReceivedEmailCount);

            String template = Write("t.html", "<p>Dear {Name}, see {property-web} or write {property-email}</p>");
            // Each job sets subject twice, and the later "For ann" or "For bob" is the one
            // expected. The web value keeps "?a=b" even though it holds '=', because only the
            // first '=' on a line splits name from value.
            String[] jobs = new[] { "ann", "bob" }.Select(n => Write(n + ".txt",
                "subject=Draft\ntemplate=" + template + "\nto=" + n + "@to.test\ncc=" + n + "1@cc.test, " + n + "2@cc.test\nbcc=" + n
                + "@bcc.test\nreplyto=" + n + "@reply.test\nfrom=" + n + "@from.test\nsubject=For " + n
                + "\nsmtp=127.0.0.1\n{Name}=" + n + "\n{property-web}=http://" + n + ".test/?a=b\n{property-email}=" + n + "@web.test\n")).ToArray();
            // The blank line between the two job paths must be logged as an error, and the second
            // job must still be sent.
            String log = Run("list=" + Write("list=1.txt", jobs[0] + "\n\n" + jobs[1] + "\n"));

            Assert.Contains("Error ", log);
            foreach (String n in new[] { "ann", "bob" })
            {
                SmtpMessage mail = server.ReceivedEmail.Single(m => m.Subject == "For " + n);
                MimeMessage mime = Parse(mail);
                Assert.Equal(n + "@to.test", mime.To.Mailboxes.Single().Address);
                Assert.Equal(new[] { n + "1@cc.test", n + "2@cc.test" }, mime.Cc.Mailboxes.Select(a => a.Address));
                // Bcc must not appear as a header, yet the server still receives that address as a
                // recipient.
                Assert.Empty(mime.Bcc);
                Assert.Equal(n + "@bcc.test", mail.BccAddresses.Single().Address);
                Assert.Equal(n + "@reply.test", mime.ReplyTo.Mailboxes.Single().Address);
                Assert.Equal(n + "@from.test", mime.From.Mailboxes.Single().Address);
                // Placeholders are replaced, and the web and email values come out wrapped as
                // links.
                Assert.Equal("<p>Dear " + n + ", see <a href=\"http://" + n + ".test/?a=b\" target=_BLANK>http://" + n
                    + ".test/?a=b</a> or write <a href=\"mailto:" + n + "@web.test\" >" + n + "@web.test</a></p>", mime.HtmlBody.Trim());
            }
        }

        [Fact]
        public void JobsMissingASettingAreLoggedAndNotSent()
        {
            using SimpleSmtpServer server = StartServer(25);
            String template = Write("t.html", "<p>Hi</p>");
            // Each job lacks exactly one thing: the template line, an existing template file, a to
            // value (a bare "to" line), from, or smtp.
            String[] jobs = new[]
            {
                "to=a@to.test\nfrom=a@from.test\nsmtp=127.0.0.1",
                "template=" + Path.Combine(dir, "none.html") + "\nto=a@to.test\nfrom=a@from.test\nsmtp=127.0.0.1",
                "template=" + template + "\nto\nfrom=a@from.test\nsmtp=127.0.0.1",
                "template=" + template + "\nto=a@to.test\nsmtp=127.0.0.1",
                "template=" + template + "\nto=a@to.test\nfrom=a@from.test",
            };
            String log = Run("list=" + Write("list.txt", String.Join("\n", jobs.Select((job, i) => Write(i + ".txt", job)))));

            // (?s) lets .* cross lines, and the messages must appear in job order.
            Assert.Matches("(?s)Template filename not given in input file\n.*Template file does not exist\n.*No Addressee\n"
                + ".*No from address\n.*No smtp entry\n", log);
            Assert.Equal(0, server.ReceivedEmailCount);
        }

        [Fact]
        public void ImagesNamedBySrcAreEmbedded()
        {
            using SimpleSmtpServer server = StartServer(25);
            // The files hold short text, not real images, yet each part is still expected to be
            // image/png.
            String image = Write("a.png", "png");
            String missing = Path.Combine(dir, "missing.png");
            Write("logo.png", "logo");
            // An existing src and a {path}-prefixed src, filled from the path= argument, become
            // cid references. The missing file's src is left unchanged and logged.
            String template = Write("t.html", "<img src=\"" + image + "\"><img src=\"" + missing + "\"><img src=\"{path}logo.png\">");
            String log = Run("list=" + Write("list.txt", Write("job.txt", "template=" + template + "\nto=a@to.test\nfrom=a@from.test\nsmtp=127.0.0.1")),
                "path=" + dir);

            Assert.Contains("Image: " + missing + " does not exist", log);
            MimeMessage mime = Parse(server.ReceivedEmail.Single());
            Assert.Equal("multipart/related", mime.Body.ContentType.MimeType);
            Match match = Regex.Match(mime.HtmlBody, "^<img src=\"cid:(image@\\d+)\"><img src=\"" + Regex.Escape(missing)
                + "\"><img src=\"cid:(image@\\d+)\">$");
            Assert.True(match.Success, mime.HtmlBody);
            // Group 1 is the first image and must decode to "png"; group 2 is the {path} one and
            // must decode to "logo".
            foreach ((Int32 group, String text) in new[] { (1, "png"), (2, "logo") })
            {
                MimePart part = ((Multipart)mime.Body).OfType<MimePart>().Single(p => p.ContentId == match.Groups[group].Value);
                Assert.Equal("image/png", part.ContentType.MimeType);
                using MemoryStream content = new MemoryStream();
                part.Content.DecodeTo(content);
                Assert.Equal(text, Encoding.ASCII.GetString(content.ToArray()));
            }
        }

        [Fact]
        public void FailedSslSendIsRetriedWithoutCredentials()
        {
            using SimpleSmtpServer server = StartServer(587);
            String template = Write("t.html", "<p>Hi</p>");
            String job = Write("job.txt", "template=" + template + "\nto=a@to.test\nfrom=a@from.test\nsmtp=127.0.0.1\nport=587\nusername=user");
            // Port 587 makes the program log SSL as enabled. That send fails against this plain
            // server, and the retry without credentials must deliver exactly one message.
            String log = Run("list=" + Write("list.txt", job), "password=secret");

            Assert.Matches("(?s)SSL Enabled\n.*Send Failed: .*\n.*Trying SMTP without credentials\n.*Successful send\n", log);
            Assert.Equal(1, server.ReceivedEmailCount);
        }
    }
}
