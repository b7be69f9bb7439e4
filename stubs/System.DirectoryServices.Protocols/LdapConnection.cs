// Stand-in for System.DirectoryServices.Protocols, whose certificate callback fails on Linux.
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography.X509Certificates;

namespace System.DirectoryServices.Protocols
{
    public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

    public delegate X509Certificate QueryClientCertificateCallback(LdapConnection connection, byte[][] trustedCAs);

    public enum AuthType
    {
        Anonymous
    }

    public class LdapDirectoryIdentifier
    {
        internal string strServer;

        public LdapDirectoryIdentifier(string server, bool fullyQualifiedDnsHostName, bool connectionless)
        {
            // The stub ignores both flags, whereas the library's identifier uses them.
            strServer = server;
        }
    }

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }
        public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
        public QueryClientCertificateCallback QueryClientCertificate { get; set; }
    }

    public class LdapConnection : IDisposable
    {
        private LdapDirectoryIdentifier objDirectory;
        private SslStream objStream;

        public LdapConnection(LdapDirectoryIdentifier identifier)
        {
            objDirectory = identifier;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();
        public NetworkCredential Credential { get; set; }
        public AuthType AuthType { get; set; }

        public void Bind()
        {
            string[] server = objDirectory.strServer.Split(':');
            // The stub always opens TLS to the host:port in the server string and sends only an
            // anonymous simple bind. It ignores SecureSocketLayer, Credential and AuthType, which
            // the library's Bind honours.
            objStream = new SslStream(new TcpClient(server[0], int.Parse(server[1])).GetStream(), false, (_, certificate, _, _) => SessionOptions.VerifyServerCertificate(this, certificate));
            objStream.AuthenticateAsClient(server[0]);

            // LDAPMessage SEQUENCE { messageID 1, BindRequest [APPLICATION 0] { version 3, name "", simple [0] "" } }
            objStream.Write(new byte[] { 0x30, 0x0C, 0x02, 0x01, 0x01, 0x60, 0x07, 0x02, 0x01, 0x03, 0x04, 0x00, 0x80, 0x00 });

            byte[] buffer = new byte[4096];
            int count = 0;
            while (!AsnDecoder.TryReadEncodedValue(buffer.AsSpan(0, count), AsnEncodingRules.BER, out _, out _, out _, out _))
            {
                objStream.ReadExactly(buffer, count++, 1);
            }

            AsnReader message = new AsnReader(buffer.AsMemory(0, count), AsnEncodingRules.BER).ReadSequence();
            message.ReadInteger();
            AsnReader response = message.ReadSequence(new Asn1Tag(TagClass.Application, 1, true));
            BigInteger resultCode = new BigInteger(response.ReadEnumeratedBytes().Span);
            if (!resultCode.IsZero)
            {
                throw new InvalidOperationException("LDAP bind failed with result code " + resultCode);
            }
        }

        public void Dispose()
        {
            objStream?.Dispose();
        }
    }
}
