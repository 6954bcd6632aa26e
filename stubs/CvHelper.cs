// Stand-in for the code-validation library (Evritra.Vantage.Utilities.CVHelper): checks the XML signature
// of a manifest and the Authenticode signature of the parent process, unless the developer preference
// BypassCV is set.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities;

namespace Evritra.Vantage.Utilities.CVHelper.Validation
{
    public static class CvHelper
    {
        private const string PreferenceKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService";
        private static bool? bypassCv;

        internal static bool IsBypassed => bypassCv ?? ShouldBypassCv();

        public static bool ShouldBypassCv()
        {
            return string.Equals(new RegistryUtil().QueryValue(PreferenceKey, "BypassCV", true), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetBypassCv(bool bypass)
        {
            bypassCv = bypass;
        }

        public static bool IsXmlStringTrusted(string xml, out string message)
        {
            message = string.Empty;
            if (IsBypassed)
            {
                return true;
            }

            try
            {
                var document = new XmlDocument { PreserveWhitespace = true };
                document.LoadXml(xml);
                var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                {
                    message = "the manifest carries no signature";
                    return false;
                }

                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);
                var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                if (certificate == null)
                {
                    message = "the signature carries no certificate";
                }
                else if (!signedXml.SignedInfo.References.Cast<Reference>().Any(reference => reference.Uri == string.Empty))
                {
                    message = "the signature does not cover the whole manifest";
                }
                else if (!signedXml.CheckSignature(certificate, true))
                {
                    message = "the signature does not verify";
                }
                else if (!certificate.Verify())
                {
                    message = "the certificate is not trusted";
                }

                return message.Length == 0;
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
        }
    }
}

namespace Evritra.Vantage.Utilities.CVHelper
{
    public static class ProcessExtensions
    {
        public static int ParentProcessId(this Process process)
        {
            // /proc/<pid>/stat: "pid (name) state ppid ..."
            var stat = File.ReadAllText("/proc/" + process.Id + "/stat");
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }

        public static bool IsParentProcessTrusted(this Process process)
        {
            if (CvHelper.IsBypassed)
            {
                return true;
            }

            try
            {
                var signer = X509Certificate.CreateFromSignedFile("/proc/" + process.ParentProcessId() + "/exe");
                return new X509Certificate2(signer).Verify();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Parent process signature not verified, " + e.Message);
                return false;
            }
        }
    }
}
