/*
 * Sends one email through SMTP, using either settings passed to the constructor or an XML string
 * that carries both the server settings and the message. Send reports the outcome through Msg, as
 * "Success" or as the exception text, instead of throwing. An invalid sender or recipient address
 * fails before that point and does throw. An attachment can be built from base64 text or from a
 * file.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;

namespace PelraLin
{
    class Emailer
    {
        public string host = null;
        public string Msg = null;
        public int port = 0;
        private bool UseSsl = false;
        private string SSLUserName = null;
        private string SSLPassword = null;

        /// <summary>
        /// Reads the root's child elements by position, not by name: host, user name, password, SSL
        /// flag, port, sender, one skipped element, recipient, subject, body, attachment file name
        /// and base64 content. A missing element or a non-numeric port throws.
        /// </summary>
        public string SendFromXMLString(string xml)
        {
          XmlDocument xmlDoc = new XmlDocument();
          xmlDoc.LoadXml(xml);
          XmlNode root = xmlDoc.DocumentElement; 
          XmlNode node;
          node = root.FirstChild;
          host = node.InnerText;
          node = node.NextSibling;
          SSLUserName = node.InnerText;
          node = node.NextSibling;
          SSLPassword = node.InnerText;
          node = node.NextSibling;
          // SSL is on only for exactly "Y"; "y" or "Yes" leave it off.
          UseSsl = (node.InnerText.CompareTo("Y") == 0) ? true : false;
          node = node.NextSibling;
          port = int.Parse(node.InnerText);
          node = node.NextSibling;
          string fromaddress = node.InnerText;
          node = node.NextSibling;
          // this element is not used
          node = node.NextSibling;
          string toaddress = node.InnerText;
          node = node.NextSibling;
          string subject = node.InnerText;
          node = node.NextSibling;
          string body = node.InnerText;
          node = node.NextSibling;
          string filename = node.InnerText;
          node = node.NextSibling;
          string base64string = node.InnerText;
          MemoryStream filestream = null;
          Attachment attachment = null;
          // An empty base64 element means no attachment is sent.
          if (base64string.Count() > 0)
          {
            filestream = GetStreamFromBase64String(base64string);
            attachment = GetAttachmentFromStream(filestream, filename);
          }
          this.Send(fromaddress, toaddress, subject, body, attachment);
          // Disposing the attachment also closes the memory stream it was built on.
          if (attachment != null)
            attachment.Dispose();
          return Msg;
        }

        public Emailer()
        {
        }

        public Emailer(string aHost, int aPort, bool aUseSSL, string aSSLUserName, string aSSLPassword)
        {
            host = aHost;
            port = aPort;
            UseSsl = aUseSSL;
            SSLUserName = aSSLUserName;
            SSLPassword = aSSLPassword;
        }

        public void Send(string aSenderEmail, string aRecepients, string aSubject, string aBody, Attachment aAttachment)
        {
            var senderEmail = new MailAddress(aSenderEmail);
            // MailAddress takes a single address, so aRecepients must hold one recipient. These
            // constructors sit outside the try, so a malformed address throws to the caller.
            var receiverEmail = new MailAddress(aRecepients);
            var msg = new MailMessage(senderEmail, receiverEmail);
            msg.Body = aBody;
            msg.Subject = aSubject;
            msg.BodyEncoding = Encoding.UTF8;
            msg.SubjectEncoding = Encoding.UTF8;
            if (aAttachment != null)
              msg.Attachments.Add(aAttachment);

            var smtpClient = new SmtpClient(host, port);
            smtpClient.Credentials = new NetworkCredential(SSLUserName, SSLPassword);
            // ServicePointManager holds this callback for the whole process, so it applies to
            // every later SSL connection there, not only to this client.
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            smtpClient.EnableSsl = UseSsl;        
            try
            {
                // Runs inside the try, so missing settings end up in Msg instead of propagating.
                CheckSMTPDetails();
                smtpClient.Send(msg);
                Msg = "Success";
            }
            catch (Exception ex)
            {
                Msg = ex.Message;
            }
            msg.Dispose();
            smtpClient.Dispose();
        }

        /// <summary>
        /// Accepts the server certificate only when the chain, name and availability checks all
        /// passed.
        /// </summary>
        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {

            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }

        public void SendComplete(Object sender, AsyncCompletedEventArgs e)
        {
            Msg = "Message Sent to ";
        }

        /// <summary>
        /// Collects every missing setting before throwing, so an empty host with SSL on and no user
        /// name gives "SMTP Host is not set;SSL Username is not set". User name and password are
        /// required only when SSL is on.
        /// </summary>
        private void CheckSMTPDetails()
        {
            string errorMessage = "";

            if ((host == null) || (String.Compare(host, "") == 0))
                errorMessage += "SMTP Host is not set;";
            if (UseSsl)
                if ((SSLUserName == null) || (String.Compare(SSLUserName, "") == 0))
                    errorMessage += "SSL Username is not set";
            if (UseSsl)
                if ((SSLPassword == null) || (String.Compare(SSLPassword, "") == 0))
                    errorMessage += "SSL Password is not set";
            if (String.Compare(errorMessage, "") != 0)
                throw new Exception(String.Format("Error Sending email with error message = {0}", errorMessage)); 
        }

        private MemoryStream GetStreamFromBase64String(String aBase64Data)
        {
            byte[] bytes = Convert.FromBase64String(aBase64Data);
            return new MemoryStream(bytes);
        }

        public Attachment GetAttachmentFromStream(MemoryStream aStream, string aFileName)
        {
            return new Attachment(aStream, aFileName);
        }

        public Attachment GetAttachmentFromFileName(string aFileName)
        {
            return new Attachment(aFileName);
        }

    }
}
