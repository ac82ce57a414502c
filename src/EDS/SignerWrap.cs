using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace EDS
{
    /// <summary>
    /// The device's signing key: a PKCS#12 file with one private key and its certificate.
    /// Signatures are CMS SignedData with the UTF-8 bytes of the text attached and the certificate
    /// included.
    /// </summary>
    public class SignerWrap
    {
        private readonly string keyPath;
        private readonly string password;
        private readonly object keyLock = new object();
        private AsymmetricKeyParameter privateKey;
        private X509Certificate certificate;
        private SignerKeyInfo keyInfo;

        public SignerWrap(string keyPath, string password)
        {
            this.keyPath = keyPath;
            this.password = password;
        }

        /// <summary>
        /// Loads the key and its certificate. Throws when the file cannot be read, the password is
        /// wrong or the file holds no private key.
        /// </summary>
        public SignResult Initalize()
        {
            lock (keyLock)
            {
                var store = new Pkcs12StoreBuilder().Build();
                using (var stream = File.OpenRead(keyPath))
                {
                    store.Load(stream, (password ?? "").ToCharArray());
                }
                string alias = store.Aliases.FirstOrDefault(store.IsKeyEntry)
                    ?? throw new Exception($"У файлі {keyPath} немає особистого ключа");

                certificate = store.GetCertificate(alias).Certificate;
                privateKey = store.GetKey(alias).Key;
#pragma warning disable CS0618
                keyInfo = new SignerKeyInfo
                {
                    expirationDate = certificate.NotAfter.ToLocalTime(),
                    publicKeyId = EDS_Handler.KeyId(certificate),
                    keyPath = keyPath
                };
#pragma warning restore CS0618
                return new SignResult { IsSucces = true, keyInfo = keyInfo };
            }
        }

        public Task<SignResult> DoSignAsync(string data)
        {
            lock (keyLock)
            {
                if (privateKey == null)
                {
                    Initalize();
                }
                var generator = new CmsSignedDataGenerator();
                string algorithm = privateKey is ECPrivateKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA";
                generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder()
                    .Build(new Asn1SignatureFactory(algorithm, privateKey), certificate));
                generator.AddCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
                var signed = generator.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(data)), true);
                return Task.FromResult(new SignResult { IsSucces = true, SignData = signed.GetEncoded(), keyInfo = keyInfo });
            }
        }

        /// <summary>Verifies a signature and returns its content; see EDS_Handler.GetDataFromSign.</summary>
        public byte[] GetDataFromSign(byte[] signed) => EDS_Handler.GetDataFromSign(signed);
    }

    public class SignResult
    {
        public bool IsSucces { get; set; }
        public bool IsCritical { get; set; }
        public byte[] SignData { get; set; }
        public SignerKeyInfo keyInfo { get; set; }
    }

    public class SignerKeyInfo
    {
        public DateTime expirationDate;
        /// <summary>Hex of the certificate's subject key identifier (or of SHA-1 over the public key).</summary>
        public string publicKeyId;
        [Obsolete("The key path is kept only for the stored key history")]
        public string keyPath;
    }

    public static class EDS_Handler
    {
        private const string FormatError = "Виникла помилка при розборі чи формуванні даних (пошкоджені дані чи невірний формат)";
        private const string NoCertificate = "Сертифікат не знайдено";

        /// <summary>
        /// Verifies every signature of a CMS SignedData against the certificates it carries and
        /// returns the attached content. Bytes that are not such a CMS throw the format error text;
        /// a signature that no carried certificate verifies throws "Сертифікат не знайдено".
        /// </summary>
        public static byte[] GetDataFromSign(byte[] signed)
        {
            CmsSignedData cms;
            byte[] content;
            try
            {
                cms = new CmsSignedData(signed);
                var buffer = new MemoryStream();
                cms.SignedContent.Write(buffer);
                content = buffer.ToArray();
            }
            catch (Exception e)
            {
                throw new Exception(FormatError, e);
            }

            var certificates = cms.GetCertificates();
            var signers = cms.GetSignerInfos().GetSigners();
            if (signers.Count == 0)
            {
                throw new Exception(FormatError);
            }
            foreach (SignerInformation signer in signers)
            {
                if (!certificates.EnumerateMatches(signer.SignerID).Any(cert => Verifies(signer, cert)))
                {
                    throw new Exception($"{NoCertificate} (підпис не перевірено)");
                }
            }
            return content;
        }

        private static bool Verifies(SignerInformation signer, X509Certificate cert)
        {
            try
            {
                return signer.Verify(cert);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal static string KeyId(X509Certificate cert)
        {
            var extension = cert.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
            byte[] id = extension != null
                ? Asn1OctetString.GetInstance(extension.GetOctets()).GetOctets()
                : DigestUtilities.CalculateDigest("SHA-1", cert.CertificateStructure.SubjectPublicKeyInfo.PublicKey.GetBytes());
            return Hex.ToHexString(id);
        }
    }

    public class SignTimeStampException : Exception
    {
        public SignTimeStampException(string message) : base(message) { }
    }

    public class SignTimeStampBrokenException : Exception
    {
        public SignTimeStampBrokenException(string message) : base(message) { }
    }
}
