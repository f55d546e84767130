/*
 * Sends email either over SMTP through System.Net.Mail, using the server, sender and credentials
 * held in a nested Settings object, or by posting JSON to an HTTP endpoint through Flurl. The
 * single-address overload wraps its arguments in lists and hands them to the list overload, while
 * a third overload attaches an in-memory stream instead of files. Each SMTP send builds a
 * MailMessage, creates an SmtpClient with SSL and credentials, sends, and disposes both in a
 * finally block. The HTTP path checks its input, builds an HTML fallback body, and reports request
 * failures as a status code and message tuple.
 */
using Flurl.Http;
using System;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TelteFen.Tools
{
    /// <summary>
    /// Holds no per-instance state; the only shared state is the static endpoint address used by
    /// SendEmail_Azure.
    /// </summary>
    public class Email
    {
        /// <summary>
        /// Every SMTP overload reads the sender, server, port, credentials and HTML flag from one
        /// of these, so a new Settings with no overrides sends with the defaults below.
        /// </summary>
        public class Settings
        {
            public string FromEmail { get; set; } = "automation@mailhost.example";
            public string FromName { get; set; } = "Automation";
            public string OutgoingServer { get; set; } = "mailhost.example";
            public int OutgoingServerPort { get; set; } = 3535;
            //['send from' account & password]
            public string SendAccount { get; set; } = "automation@mailhost.example";
            public string SendPassword { get; set; } = "<SMTP_PASSWORD>";
            //['html' indicator] 
            public bool IsHTML { get; set; } = true;
        }
        //[email function address - one setting, so a run here can point it at a local stand-in]
        public static string AzureFunctionUrl { get; set; } = Environment.GetEnvironmentVariable("EMAIL_FUNCTION_URL") ?? "https://emailfunction.example/api/SendEmails";
        #region  Send Mail
        //send mail [attachment]
        public static void SendMail(
            string EmailMessageBody
            , string EmailAddress
            , string EmailAddress_CC
            , string EmailSubject
            , string FileName
            , Email.Settings settings)
        {
            //[address and attachment lists]
            System.Collections.Generic.List<string> emailAddresses = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> emailAddresses_CC = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> fileList = new System.Collections.Generic.List<string>();

            // The To address is added without a null check, unlike the CC address and file name
            // below.
            emailAddresses.Add(EmailAddress);
            // A null CC address or file name leaves its list empty, so the list overload adds no
            // CC entries or attachments.
            if (EmailAddress_CC != null)
            { emailAddresses_CC.Add(EmailAddress_CC); }
            if (FileName != null)
            { fileList.Add(FileName); }

            // For example, one To address, a null CC and a file name "report.pdf" arrive as lists
            // of one, zero and one entries.
            SendMail(EmailMessageBody, emailAddresses, emailAddresses_CC, EmailSubject, fileList, settings);
        }
        //send mail with multiple attachments
        public static void SendMail(
            string EmailMessageBody
            , System.Collections.Generic.List<string> EmailAddresses
            , System.Collections.Generic.List<string> EmailAddresses_CC
            , string EmailSubject
            , System.Collections.Generic.List<string> FileList
            , Email.Settings EmailSettings)
        {
            //[construct]
            MailMessage message = new MailMessage();

            message.IsBodyHtml = EmailSettings.IsHTML;
            //[add email addresses]
            foreach (string emailaddress in EmailAddresses)
            {
                message.To.Add(emailaddress);
            }
            // Only the CC list may be null; the To list and FileList are used without a null
            // check, so callers must pass them.
            if (EmailAddresses_CC != null)
            {
                foreach (string emailaddress in EmailAddresses_CC)
                {
                    message.CC.Add(emailaddress);
                }
            }
            message.From = new MailAddress(EmailSettings.FromEmail, EmailSettings.FromName);

            message.Subject = EmailSubject;
            message.Body = EmailMessageBody;

            //[attachments]
            if (FileList.Count > 0)
            {
                // Each entry is a file path opened by Attachment, and disposing the message in the
                // finally block also disposes these attachments.
                foreach (string file in FileList)
                { message.Attachments.Add(new Attachment(file)); }
            }

            //[send message]
            SmtpClient smtp = new SmtpClient(EmailSettings.OutgoingServer);
            smtp.Port = EmailSettings.OutgoingServerPort;
            // SSL is always on, whatever the settings say.
            smtp.EnableSsl = true;
            smtp.Credentials = new NetworkCredential(EmailSettings.SendAccount, EmailSettings.SendPassword);
            // The finally block disposes the message and client even when Send throws, and the
            // exception still reaches the caller.
            try
            {
                smtp.Send(message);
            }
            finally
            {
                //[dispose]
                message.Dispose();
                smtp.Dispose();
            }
        }

        public static void SendMail(
            string EmailMessageBody
            , string EmailAddress
            , System.Collections.Generic.List<string> EmailAddresses_CC
            , string EmailSubject
            , System.IO.MemoryStream stream
            , string AttachmentName
            , Email.Settings EmailSettings)
        {
            //[construct]
            MailMessage message = new MailMessage();

            message.IsBodyHtml = EmailSettings.IsHTML;
            //[add email addresses]
            message.To.Add(EmailAddress);
            if (EmailAddresses_CC != null)
            {
                foreach (string emailaddress in EmailAddresses_CC)
                {
                    message.CC.Add(emailaddress);
                }
            }
            message.From = new MailAddress(EmailSettings.FromEmail, EmailSettings.FromName);

            message.Subject = EmailSubject;
            message.Body = EmailMessageBody;

            // The stream is wrapped rather than copied, so it must stay open and readable until
            // Send runs; disposing the message in finally also disposes this attachment.
            message.Attachments.Add(new Attachment(stream, AttachmentName));

            //[send message]
            SmtpClient smtp = new SmtpClient(EmailSettings.OutgoingServer);
            smtp.Port = EmailSettings.OutgoingServerPort;
            smtp.EnableSsl = true;
            smtp.Credentials = new NetworkCredential(EmailSettings.SendAccount, EmailSettings.SendPassword);
            try
            {
                smtp.Send(message);
            }
            finally
            {
                //[dispose]
                message.Dispose();
                smtp.Dispose();
            }
        }

        //[vanilla azure functions]
        public static async Task<(int StatusCode, string ResponseBody)> SendEmail_Azure(
            string strFromEmail,
            System.Collections.Generic.List<string> lstRecipients,
            string? strSubject,
            string strBody,
            string strHTMLContent = "")
        {
            // A null list throws, while the checks below return a 400 tuple instead.
            ArgumentNullException.ThrowIfNull(lstRecipients);
            if (lstRecipients.Count == 0)
                return (400, "No recipients provided");
            if (string.IsNullOrWhiteSpace(strFromEmail))
                return (400, "From email address is required");
            strBody ??= string.Empty;
            strHTMLContent ??= string.Empty;
            // For example, a plain body "a<b" with no HTML becomes
            // "<html><body><pre>a&lt;b</pre></body></html>".
            if (string.IsNullOrWhiteSpace(strHTMLContent))
                strHTMLContent = $"<html><body><pre>{WebUtility.HtmlEncode(strBody)}</pre></body></html>";

            var url = AzureFunctionUrl;
            // Sent in the x-functions-key header of the request.
            var key = "<FUNCTION_KEY>";

            try
            {
                // This anonymous object is serialized to JSON with these property names.
                var payload = new
                {
                    Sender = strFromEmail,
                    Recipients = lstRecipients,
                    Subject = strSubject ?? string.Empty,
                    Body = strBody,
                    HTMLContent = strHTMLContent
                };

                // By default Flurl throws FlurlHttpException for a non-success status, so such
                // replies go to the first catch block.
                var response = await url
                    .WithHeader("x-functions-key", key)
                    .PostJsonAsync(payload);

                var responseBody = await response.GetStringAsync();
                // An empty or whitespace reply body is reported as "Success".
                return ((int)response.StatusCode, string.IsNullOrWhiteSpace(responseBody) ? "Success" : responseBody);
            }
            catch (FlurlHttpException ex)
            {
                var errorBody = await ex.GetResponseStringAsync();
                var displayBody = !string.IsNullOrWhiteSpace(errorBody) ? errorBody : ex.Message;
                // StatusCode is null when no response arrived, giving 500; for example, a 404 with
                // body "not found" returns (404, "HTTP 404: not found").
                return ((ex.StatusCode ?? 500), $"HTTP {ex.StatusCode}: {displayBody}");
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network error outside Flurl's handling, is reported
                // as 500 with the exception message.
                return (500, "Request failed: " + ex.Message);
            }
        }
        #endregion
    }


}
