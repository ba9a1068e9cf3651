using log4net;
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DiscoveryAgentUpdate.Services
{
    public static class MSICertification
    {
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static bool _debug;

        static MSICertification()
        {
            _debug = AppSettings.GetAppSettingByKey<bool>("Debug") ?? false;
        }

        /// <summary>
        /// True only when the file's Authenticode certificate builds a valid chain for code signing
        /// with online revocation checks and its subject's CN is the expected one.
        /// </summary>
        public static bool IsSigned(string msiPathName)
        {
            try
            {
                using (var cert = X509Certificate.CreateFromSignedFile(msiPathName))
                using (var cert2 = new X509Certificate2(cert))
                {
                    // Revocation is checked for the entire chain online, so without network access
                    // the build may fail and the file is rejected.
                    var chain = new X509Chain()
                    {
                        ChainPolicy =
                        {
                            ApplicationPolicy = { new Oid("1.3.6.1.5.5.7.3.3") },
                            // Allow up to one minute for URL retrieval while building the chain
                            UrlRetrievalTimeout = new TimeSpan(0, 1, 0),
                            VerificationFlags = X509VerificationFlags.NoFlag,
                            RevocationMode = X509RevocationMode.Online,
                            RevocationFlag = X509RevocationFlag.EntireChain
                        }
                    };

                    // Catch CN part of the subject, is Briravo
                    if (chain.Build(cert2) && cert2.GetNameInfo(X509NameType.SimpleName, false) == "Briravo Technology")
                    {
                        _log.Info($"Digital signature found: {cert2.Subject}");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Unsigned files make CreateFromSignedFile throw, landing here and returning
                // false.
                _log.Error($@"No digital signature found: {ex.Message}");
            }

            return false;
        }
    }
}
