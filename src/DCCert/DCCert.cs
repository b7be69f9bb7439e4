/*
 * Reports when a domain controller's TLS certificate expires. Main reads the DC name from /dc,
 * opens an SSL LDAP connection to port 636 and binds anonymously. During the handshake
 * ServerCallback stores the certificate's NotAfter date in a shared static field, which Main
 * prints once Bind returns. The exit code is 1 for missing arguments or any bind failure,
 * otherwise 0.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.DirectoryServices.Protocols;

namespace DCCert
{
    public class DCCertProgram
    {
        /// <summary>
        /// Set by ServerCallback during Bind and read by Main afterwards; it stays empty if the
        /// callback never runs.
        /// </summary>
        private static string strDCCertDate = "";

        public static int Main(string[] args)
        {
            string strDC = "";
            int intRC = 0;
            bool blnContinue = true;

            if (args.Length == 0)
            {
                blnContinue = false;
            }

            // A later /dc overwrites an earlier one, and other arguments are ignored; a trailing
            // /dc with no value falls through to the usage text.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i].ToLower();
                switch (arg)
                {
                    case "/dc":
                        if (args.Length > i + 1)
                        {
                            strDC = args[i + 1];
                        }
                        else
                        {
                            blnContinue = false;
                        }
                        break;
                }
            }

            if (strDC == "")
            {
                blnContinue = false;
            }
            
            if (blnContinue == false)
            {
                Console.WriteLine("Determines Certificate Expiration for a Domain Controller");
                Console.WriteLine("Usage: DCCert /dc DomainController");
                Console.WriteLine("    DomainController        DNS name of the DC to examine");
                return 1;
            }

            // The flags mark the name as a fully qualified DNS host and select a TCP connection
            // rather than connectionless UDP.
            LdapConnection objConn = new LdapConnection(new LdapDirectoryIdentifier(strDC + ":636", true, false));
            objConn.SessionOptions.SecureSocketLayer = true;
            objConn.SessionOptions.VerifyServerCertificate = new VerifyServerCertificateCallback(ServerCallback);
            objConn.SessionOptions.QueryClientCertificate = new QueryClientCertificateCallback(ClientCallback);      
            objConn.Credential = new NetworkCredential("", "");
            objConn.SessionOptions.SecureSocketLayer = true;

            objConn.AuthType = AuthType.Anonymous;

            using (objConn)
            {
                try
                {
                    // Binding starts the TLS handshake that calls ServerCallback, so the date is
                    // only filled in from this call on.
                    objConn.Bind();
                    Console.WriteLine("Certificate Expiration: " + strDCCertDate);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error connecting to " + strDC + ": " + e.Message);
                    intRC = 1;
                }
            }
            return intRC;
        }



        public static bool ServerCallback(LdapConnection connection, X509Certificate certificate)
        {
            X509Certificate2 cert = new X509Certificate2(certificate);
            // Formatted with the current culture's date and time format.
            strDCCertDate = cert.NotAfter.ToString();
            return true;
        }

        public static X509Certificate ClientCallback(LdapConnection connection, byte[][] trustedCAs)
        {         
            // Returning null offers no client certificate, which matches the anonymous bind.
            return null;
        }

    }
}
