/*
 * Holds shared helpers. One sends a plain text notification through the SMTP server stored in the
 * Office configuration. The other turns an XmlElement into an object of a chosen type and reuses
 * serializers across calls.
 */
using System;
using System.Collections.Concurrent;
using Renmera.Common;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Mail;

using Renmera.Office.Data;
using Renmera.Exceptions;


namespace PelraLin
{
    class HIUtils
    {
        /// <summary>
        /// Returns false only when the SMTP server settings cannot be read. Once they are found it
        /// returns true even if no recipient was usable or the send failed, because send errors are
        /// caught and logged.
        /// </summary>
        public static bool SendEmail(string fromAddress, string toAddress, string subject, string body)
        {
            bool success = false;
            bool EmailSent = false;
            string host = "";
            int port = 25;

            if (Configuration.GetSMTPServer(ref host, ref port))
            {
                try
                {
                    // Recipients are separated by semicolons, and entries that are blank after
                    // trimming are skipped, so "a; ;b" yields two recipients and an all-blank list
                    // sends nothing.
                    string[] addresses = toAddress.Split(';');

                    using (MailMessage message = new MailMessage())
                    {
                        message.From = new MailAddress(fromAddress);
                        message.Subject = subject;
                        message.Body = body;
                        foreach (string address in addresses)
                        {
                            if (address.Trim().Length > 0)
                            {
                                message.To.Add(new MailAddress(address.Trim()));
                                EmailSent = true;
                            }
                        }

                        if (EmailSent)
                        {
                            using (SmtpClient smtpClient = new SmtpClient(host, port))
                            {
                                smtpClient.Send(message);
                            }
                        }
                    }

                }
                catch
                {
                    ZedLog.ForceLog("Error: Sending Batch Notification Email.  Is the SMTP Server & Port configured correctly?");

                }
                success = true;
            }
            else
                ZedLog.ForceLog("Error: SMTP Server & Port not configured correctly");

            return success;
        }

        #region "Service Utility Functions"
        public static T Deserialize<T>(XmlElement element)
        {
            // The root is set from the element itself, so it need not match the root name that T
            // declares. A serializer built with a root generates a new assembly each time, so one is
            // kept for each type and root.
            var reader = element.CreateNavigator().ReadSubtree();
            // The key joins type, namespace and local name, so the same type read from differently
            // named elements gets its own serializer.
            XmlSerializer xserializer = serializers.GetOrAdd(typeof(T).FullName + "|" + element.NamespaceURI + "|" + element.LocalName, key =>
            {
                var xroot = new XmlRootAttribute(element.LocalName);
                xroot.Namespace = element.NamespaceURI;
                return new XmlSerializer(typeof(T), xroot);
            });
            return (T)xserializer.Deserialize(reader);
        }

        /// <summary>
        /// ConcurrentDictionary lets callers on several threads share the cache. Under a race
        /// GetOrAdd may build a serializer more than once, but it keeps only one per key.
        /// </summary>
        private static readonly ConcurrentDictionary<string, XmlSerializer> serializers = new ConcurrentDictionary<string, XmlSerializer>();

        #endregion
    }
}
