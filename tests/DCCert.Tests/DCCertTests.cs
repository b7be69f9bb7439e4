/*
 * Each test runs DCCertProgram.Main in-process with console output captured, then checks the exit
 * code and the text printed: the stub certificate's expiration for localhost, or the leading text
 * for a bare /dc or an unreachable address.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace DCCert.Tests
{
    public class DCCertTests
    {
        private static string Run(string strArgs, int intRC)
        {
            StringWriter objOut = new StringWriter();
            // The redirect is process-wide and stays in effect after Run returns.
            Console.SetOut(objOut);
            // Splitting on single spaces turns "/dc localhost" into two arguments.
            Assert.Equal(intRC, DCCertProgram.Main(strArgs.Split(' ')));
            return objOut.ToString();
        }

        [Fact]
        public void PrintsCertificateExpiration()
        {
            X509Certificate2 cert = X509CertificateLoader.LoadCertificateFromFile("../../../../../stubs/dc/cert.pem");
            Assert.Equal("Certificate Expiration: " + cert.NotAfter + Environment.NewLine, Run("/dc localhost", 0));
        }

        [Theory]
        [InlineData("/dc", "Determines Certificate Expiration")]
        [InlineData("/dc 127.0.0.2", "Error connecting to 127.0.0.2: ")]
        public void FailsWithoutHostOrDC(string strArgs, string strExpected)
        {
            Assert.StartsWith(strExpected, Run(strArgs, 1));
        }
    }
}
