/*
 * Sends one templated HTML email for each input file named in a list file, embedding local images
 * inline. Main parses "name=value" arguments into the shared commands table, normalises the path,
 * then reads the list file one line at a time and passes each line to processFile, pausing 30
 * seconds after each. processFile gets key/value pairs from g.processFile, fills the template's
 * placeholders and builds the message. It then calls fixImage to turn image sources into linked
 * resources and sends over SMTP, falling back to other relays on failure. Its outcomes are
 * reported through g.WriteLog rather than thrown, while errors raised in Main end the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Library;
using System.Net.Mail;
using System.IO;
using System.Threading;
using System.Collections;

namespace satin_html_email
{
    class Program
    {
        /// <summary>
        /// Command-line options, filled once in Main and read later by processFile for "path" and
        /// "password".
        /// </summary>
        static System.Collections.Hashtable commands;
        /// <summary>
        /// Set at the start of Main, so it must exist before processFile or fixImage log anything.
        /// </summary>
        static G g;
        static void Main(string[] args)
        {
            g = new G("satin-html-email", "email-html.txt", G.getExecutablePath());

            // Keys given as "name=value" are lower-cased, but a bare argument keeps its case and
            // gets the string "null". The value is all after the first '='. A repeated name makes
            // Add throw, which ends the run because Main catches nothing.
            commands = new System.Collections.Hashtable();
            foreach (String s in args)
            {
                String[] parts;
                parts = s.Split('=', 2);
                if (parts.Length > 1)
                    commands.Add(parts[0].Trim().ToLower(), parts[1].Trim());
                else
                    commands.Add(parts[0].Trim(), "null");
            }
            if (!commands.ContainsKey("path"))
                commands.Add("path", G.getExecutablePath());
            // The trailing directory separator lets templates write "{path}file.png" and get a full
            // file path, which fixImage then opens.
            if (!commands["path"].ToString().EndsWith(Path.DirectorySeparatorChar))
                commands["path"] = commands["path"] + Path.DirectorySeparatorChar.ToString();
            
            // Without a list file there is nothing to process, so the run only logs and stops.
            if (!commands.ContainsKey("list"))
            {
                g.WriteLog("No List file specified");
                return;
            }
            // Each line of the list file is taken as the path of one input file.
            StreamReader sr = new StreamReader(commands["list"].ToString());
            String f;
            while (!sr.EndOfStream)
            {
                f = sr.ReadLine();
                processFile(f);
                // The 30-second pause follows every file, including the last, so a list of 10
                // files takes at least 5 minutes.
                Thread.Sleep(30000);

            }
            sr.Close();
        }
        /// <summary>
        /// Each early return still runs the finally block, which disposes whichever SMTP client was
        /// created last.
        /// </summary>
        private static void processFile(String file)
        {
            // Both are declared outside the try so the finally block can reach smtp.
            StreamReader sr = null;
            SmtpClient smtp = null;
            try
            {
                g.WriteLog("Processing " + file);
                
                Dictionary<string, string> dic = g.processFile(file);
                if (!dic.ContainsKey("template"))
                {
                    g.WriteLog("Template filename not given in input file");
                    return;
                }
                if (!File.Exists(dic["template"]))
                {
                    g.WriteLog("Template file does not exist");
                    return;
                }
                try
                {
                    sr = new StreamReader(dic["template"] );
                }
                catch (Exception e)
                {
                    g.WriteLog("Error opening input file " + e.Message);
                }

                String html = sr.ReadToEnd();
                sr.Close();
                
                // "{path}" is expanded before the dictionary placeholders, so a "{path}" that
                // arrives inside a dictionary value stays literal.
                html = html.Replace("{path}", (string)commands["path"]);
                // Only keys beginning with "{" are placeholders. Other keys such as "to" or "smtp"
                // configure the message and are never substituted.
                foreach (String s in dic.Keys)
                {
                    if (s.ToLower() == "{property-web}")
                    {
                        String prop = dic[s].ToLower().Replace("http://", "");
                        html = html.Replace(s, "<a href=\"http://" + prop + "\" target=_BLANK>" + dic[s] + "</a>");
                    }
                    else if (s.ToLower() == "{property-email}")
                    {
                        html = html.Replace(s, "<a href=\"mailto:" + dic[s] + "\" >" + dic[s] + "</a>");
                    }
                    else if (s.StartsWith("{"))
                        html = html.Replace(s, dic[s]);
                }
                using MailMessage msg = new MailMessage();
                // A value of the string "null" counts as absent for the address fields below. A
                // missing addressee or sender ends processing before any SMTP client exists.
                msg.IsBodyHtml = true;
                // MailAddressCollection.Add(string) accepts several comma-separated addresses, so
                // "to", "cc" and "bcc" may each hold a list.
                if (dic.ContainsKey("to") && dic["to"] != "null")
                    msg.To.Add(dic["to"]);
                else
                {
                    g.WriteLog("No Addressee");
                    return;
                }

                if (dic.ContainsKey("replyto") && dic["replyto"] != "null")
                    msg.ReplyTo = new MailAddress(dic["replyto"]);
                if (dic.ContainsKey("from") && dic["from"] != "null")
                    msg.From = new MailAddress(dic["from"]);
                else
                {
                    g.WriteLog("No from address");
                    return;
                }
                if (dic.ContainsKey("cc") && dic["cc"] != "null")
                    msg.CC.Add(dic["cc"]);               
                if (dic.ContainsKey("bcc") && dic["bcc"] != "null")
                    msg.Bcc.Add(dic["bcc"]);
                // Port 25 is the default when "port" is absent or not a number. Any other port
                // also turns on SSL further down.
                Int32 p = 25;
                if (dic.ContainsKey("port"))
                    if (!Int32.TryParse(dic["port"], out p))
                        p = 25;


                if (!dic.ContainsKey("smtp"))
                {
                    g.WriteLog("No smtp entry");
                    return;
                }



                if (dic.ContainsKey("subject"))
                    msg.Subject = dic["subject"];
                // The client is created only after every required field has been checked, so an
                // early return leaves smtp null for the finally block.
                smtp = new SmtpClient(dic["smtp"], p);
                AlternateView av;
                // fixImage returns the rewritten HTML, but only av carries it. msg.Body is never
                // set, so this view is the whole body.
                html = fixImage(html, out av);
                msg.AlternateViews.Add(av);
                // The user name comes from the input file but the password comes from the command
                // line.
                if (dic.ContainsKey("username"))
                {
                    smtp.Credentials = new System.Net.NetworkCredential(dic["username"], commands["password"].ToString());


                }
                // Example: port 587 enables SSL and port 25 leaves it off. No other value is
                // checked.
                if (p != 25)
                {
                    smtp.EnableSsl = true;
                    g.WriteLog("SSL Enabled");
                }

                // SmtpFailedRecipientsException derives from SmtpFailedRecipientException, so it
                // must be caught first. A recipient failure returns at once without trying another
                // relay.
                try
                {
                    smtp.Send(msg);
                    g.WriteLog("Successful send");
                    return;
                }
                catch (System.Net.Mail.SmtpFailedRecipientsException error)
                {
                    g.WriteLog("External SMTP failed(SmtpFailedRecipientsException): " + error.Message);
                    return;
                }
                catch (System.Net.Mail.SmtpFailedRecipientException error)
                {
                    g.WriteLog("External SMTP failed(SmtpFailedRecipientException): " + error.Message);
                    return;
                        }
                catch (Exception e)
                {
                    // Only non-recipient failures reach the fallbacks. With credentials the same
                    // host is retried without them, otherwise the fixed external relay is tried
                    // straight away.
                    g.WriteLog("Send Failed: " + e.Message);
                    
                    //now try without credentials by selecting a new smtp (if one has been supplied)
                    if (dic.ContainsKey("username"))
                    {
                        g.WriteLog("Trying SMTP without credentials");
                        try
                        {
                            // A fresh SmtpClient has no credentials and EnableSsl defaults to
                            // false, so this retry is plain and unauthenticated even on a port
                            // that used SSL before.
                            smtp = new SmtpClient(dic["smtp"],p);
                           smtp.Send(msg);
                            g.WriteLog("Successful send");
                        }
                        catch (System.Net.Mail.SmtpFailedRecipientsException error)
                        {
                            g.WriteLog("External SMTP failed: " + error.Message);
                            return;
                        }
                        catch (System.Net.Mail.SmtpFailedRecipientException error)
                        {
                            g.WriteLog("External SMTP failed: " + error.Message);
                            return;
                        }
                        catch (Exception ex)
                        {
                            g.WriteLog("Send Failed (" + ex.Message + ") trying dyndns");

                            // The last resort is a fixed relay on port 2525 with its own fixed
                            // credentials, reached only after both attempts on the configured host
                            // have failed.
                            smtp = new SmtpClient("mail.smtp2go.com",2525);

                            smtp.Credentials = new System.Net.NetworkCredential( "YOUR_SMTP_USERNAME", "YOUR_SMTP_PASSWORD");
                            try
                            {
                                smtp.Send(msg);
                                g.WriteLog("External SMTP send success");
                            }
                            catch (System.Net.Mail.SmtpFailedRecipientsException error)
                            {
                                g.WriteLog("External SMTP failed: " + error.Message);
                                return;
                            }
                            catch (System.Net.Mail.SmtpFailedRecipientException error)
                            {
                                g.WriteLog("External SMTP failed: " + error.Message);
                                return;
                            }
                            catch (System.Net.Mail.SmtpException error)
                            {
                                g.WriteLog("External SMTP failed: " + error.Message);
                                return;
                            }
                            catch (System.Exception error)
                            {
                                g.WriteLog("External SMTP failed: " + error.Message);
                                return;
                            }
                        }
                    }
                    else
                    {
                        g.WriteLog("Send Failed. trying external: " + e.Message);
                        // Without a user name, the credential-less retry is skipped and this relay
                        // is the only fallback.
                        smtp = new SmtpClient("mail.smtp2go.com", 2525);
                        smtp.Credentials = new System.Net.NetworkCredential("YOUR_SMTP_USERNAME", "YOUR_SMTP_PASSWORD");
                        try
                        {
                            smtp.Send(msg);
                            g.WriteLog("External SMTP send success");
                        }
                        catch (System.Net.Mail.SmtpFailedRecipientsException error)
                        {
                            g.WriteLog("External SMTP failed: " + error.Message);
                            return;
                        }
                        catch (System.Net.Mail.SmtpFailedRecipientException error)
                        {
                            g.WriteLog("External SMTP failed: " + error.Message);
                            return;
                        }
                        catch (System.Net.Mail.SmtpException error)
                        {
                            g.WriteLog("External SMTP failed: " + error.Message);
                            return;
                        }
                        catch (System.Exception error)
                        {
                            g.WriteLog("External SMTP failed: " + error.Message);
                            return;
                        }
                    }

                    return;
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown before sending, such as a malformed address rejected by
                // MailAddress or MailAddressCollection.
                g.WriteLog("Error " + e.Message);
            }
            finally
            {
                // Disposing sends QUIT and closes the connection the last client used.
                if (smtp != null)
                    smtp.Dispose();
            }
        }




        /// <summary>
        /// Finds each double-quoted src value, attaches that file as a LinkedResource and rewrites
        /// its src to a "cid:" reference. The returned HTML and the view in av carry the same
        /// rewritten text.
        /// </summary>
        public static String fixImage(String html, out AlternateView av)
        {
            Int32 i=0;
            List<LinkedResource> li = new List<LinkedResource>();
            av = AlternateView.CreateAlternateViewFromString(html, null, System.Net.Mime.MediaTypeNames.Text.Html);
            while (true)
            {
                // The search is case-insensitive and resumes from the last value's start, so the
                // "cid:" text written into the HTML is passed over on the next scan.
                i = html.IndexOf("src=", i,StringComparison.CurrentCultureIgnoreCase);
                if (i == -1)
                {
                    break;
                }
                // Skips to the opening double quote. A single-quoted or unquoted src is skipped
                // until the next double quote found anywhere after it.
                while (html[i] != '"')
                {
                    i++;
                    if (i >= html.Length)
                    {
                        break;
                    }
                }
                i++;
                // No double quote is left, so no later value can be found.
                if (i >= html.Length)
                {
                    break;
                }
                Int32 j = i;
                while (html[j] != '"')
                {
                    j++;
                    if (j >= html.Length)
                    {
                        break;
                    }
                }
                // j stops on the closing quote, so stepping back one leaves the value without
                // quotes. For `<img src="a.png">`, i is 10 and j ends at 14, so the substring is
                // "a.png".
                j--;
                String imgstr = html.Substring(i, j - i + 1);
                LinkedResource l = null;
                try
                {
                    // Building the LinkedResource opens the file, so a missing path throws here.
                    // The src is then left unchanged and only logged.
                    l = new LinkedResource(imgstr);
                    // The Content-ID is built from the value's start offset, and the src is
                    // rewritten to the same id. This is how the mail client matches the image to
                    // its attachment.
                    l.ContentId = "image@" + i.ToString();
                    System.IO.FileInfo f = new FileInfo(imgstr);
                    if (f.Extension.ToLower() == ".jpg")
                        l.ContentType = new System.Net.Mime.ContentType("image/jpeg");
                    else if (f.Extension.ToLower() == ".png")
                        l.ContentType = new System.Net.Mime.ContentType("image/png");
                    else if (f.Extension.ToLower() == ".gif")
                        l.ContentType = new System.Net.Mime.ContentType("image/gif");
                    else if (f.Extension.ToLower() == ".bmp")
                        l.ContentType = new System.Net.Mime.ContentType("image/bmp");
                    li.Add(l);
                    // Replace rewrites every occurrence of the path, so an image used twice points
                    // to one resource.
                    html = html.Replace(imgstr, "cid:image@" + i.ToString());
                }
                catch
                {
                    g.WriteLog("Image: " + imgstr + " does not exist ");

                }
            }
            // The view is built from the final HTML so every "cid:" reference is present before
            // the resources are attached.
            av = AlternateView.CreateAlternateViewFromString(html, null, System.Net.Mime.MediaTypeNames.Text.Html);
            foreach (LinkedResource l in li)
                av.LinkedResources.Add(l);
            return html;
        }
    }
}
