using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using PelraLin;

namespace Renmera.Common
{
    /// <summary>
    /// Finds and adds certificates in the certificate stores.
    /// </summary>
    public static class X509CertificateUtils
    {
        /// <summary>
        /// The certificate whose serial number or thumbprint is the given one (case and spaces
        /// ignored); with validOnly only a certificate valid now. Null, with a message, when none.
        /// </summary>
        public static X509Certificate2 GetCertificateFromLocalStore(StoreName storeName, StoreLocation storeLocation, string serialOrThumbprint, bool validOnly, out string message)
        {
            return GetCertificateFromLocalStore(storeName, storeLocation, serialOrThumbprint, true, true, false, validOnly, out message);
        }

        /// <summary>
        /// The first certificate in the store that matches the given text by serial number,
        /// thumbprint or subject name, as chosen by the flags (serial number and thumbprint ignore
        /// case and spaces; the subject must contain the text); with validOnly only a certificate
        /// valid now. Null, with a message, when none.
        /// </summary>
        public static X509Certificate2 GetCertificateFromLocalStore(StoreName storeName, StoreLocation storeLocation, string searchText,
            bool bySerialNumber, bool byThumbprint, bool bySubjectName, bool validOnly, out string message)
        {
            string key = Normalise(searchText);
            X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                DateTime now = DateTime.Now;
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    bool match = (bySerialNumber && Normalise(cert.SerialNumber) == key)
                        || (byThumbprint && Normalise(cert.Thumbprint) == key)
                        || (bySubjectName && cert.Subject.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (match && (!validOnly || (cert.NotBefore <= now && now <= cert.NotAfter)))
                    {
                        message = "";
                        return cert;
                    }
                }
            }
            finally
            {
                store.Close();
            }
            message = "Certificate " + searchText + " not found in " + storeLocation + "\\" + storeName + (validOnly ? " (valid certificates only)" : "");
            return null;
        }

        /// <summary>
        /// Adds the certificate to the machine's or the current user's store.
        /// </summary>
        public static void AddX509Certificate(X509Certificate2 certificate, StoreName storeName, bool machineStore)
        {
            X509Store store = new X509Store(storeName, machineStore ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Imports a base64 PFX (with its private key, kept and exportable) into the store and
        /// returns the certificate's subject.
        /// </summary>
        public static string AddX509Certificate(string base64Pfx, string password, StoreName storeName, bool machineStore)
        {
            X509KeyStorageFlags flags = X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable;
            if (machineStore)
                flags |= X509KeyStorageFlags.MachineKeySet;
            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(base64Pfx), password, flags);
            AddX509Certificate(certificate, storeName, machineStore);
            return certificate.Subject;
        }

        /// <summary>
        /// The files of the trusted CA folder (Config.CRSCertificateDirectory).
        /// </summary>
        public static List<CompressionFileDetail> GetTrustedCAList()
        {
            List<CompressionFileDetail> files = new List<CompressionFileDetail>();
            foreach (string file in Directory.GetFiles(Config.CRSCertificateDirectory))
            {
                files.Add(new CompressionFileDetail { FileName = Path.GetFileName(file), FileData = File.ReadAllBytes(file) });
            }
            return files;
        }

        private static string Normalise(string text)
        {
            return (text ?? "").Replace(" ", "").ToUpperInvariant();
        }
    }
}
