using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace EASendMail.Tests
{
    /// <summary>A CA and leaf certificates made for the tests, saved as PFX, CER and a chain file</summary>
    public static class TestCertificates
    {
        /// <summary>
        /// Static fields initialize in textual order, so Folder and Ca must stay above every field
        /// that uses them.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public static readonly X509Certificate2 Ca = CreateCa();
        /// <summary>
        /// A copy of the CA from its raw bytes, without the private key, so the PFX files carry the
        /// issuer but not its key.
        /// </summary>
        static readonly X509Certificate2 CaOnly = new X509Certificate2(Ca.RawData);
        /// <summary>
        /// The NotBefore offsets set the newest-first order the store test expects: Recipient (-1
        /// day), Leaf (-2), CA (-10).
        /// </summary>
        public static readonly X509Certificate2 Leaf = CreateLeaf("CN=Leaf Signer, O=EASendMail Tests, E=from@a.test", DateTimeOffset.Now.AddDays(-2));
        public static readonly X509Certificate2 Recipient = CreateLeaf("CN=Recipient, O=EASendMail Tests", DateTimeOffset.Now.AddDays(-1));
        /// <summary>
        /// Passing true makes a second CA, issued by Ca, which in turn signs IssuedByIntermediate.
        /// </summary>
        public static readonly X509Certificate2 Intermediate = CreateLeaf("CN=EASendMail Intermediate CA", DateTimeOffset.Now.AddDays(-3), Ca, true);
        public static readonly X509Certificate2 IssuedByIntermediate = CreateLeaf("CN=Issued By Intermediate", DateTimeOffset.Now.AddDays(-1), Intermediate);
        public static readonly string Pfx = Save("leaf.pfx", new X509Certificate2Collection { Leaf, CaOnly }.Export(X509ContentType.Pkcs12, "pw"));
        public static readonly string RecipientPfx = Save("recipient.pfx", new X509Certificate2Collection { Recipient, CaOnly }.Export(X509ContentType.Pkcs12, "pw"));
        public static readonly string Cer = Save("leaf.cer", Leaf.RawData);
        public static readonly string Chain = Save("chain.p7b", new X509Certificate2Collection { Ca, Leaf }.Export(X509ContentType.Pkcs7));

        static X509Certificate2 CreateCa()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=EASendMail Test CA, O=EASendMail Tests", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA, critical, with no path length limit, so the
            // intermediate below can issue certificates of its own.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-10), DateTimeOffset.Now.AddYears(2));
        }

        static X509Certificate2 CreateLeaf(string subject, DateTimeOffset notBefore, X509Certificate2 issuer = null, bool ca = false)
        {
            // The key is not disposed because the returned certificate is paired with it.
            RSA key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (ca)
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // The first byte is forced to 0x80, so the serial always keeps all nine bytes and
            // always has its top bit set.
            byte[] serial = RandomNumberGenerator.GetBytes(9);
            serial[0] = 0x80;
            using X509Certificate2 cert = request.Create(issuer ?? Ca, notBefore, DateTimeOffset.Now.AddYears(1).AddDays(ca ? 1 : 0), serial);
            return cert.CopyWithPrivateKey(key);
        }

        static string Save(string name, byte[] data)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Loads a PFX (the leaf one by default) with the shared test password into the current
        /// user's key set.
        /// </summary>
        public static Certificate Load(string pfx = null)
        {
            var cert = new Certificate();
            cert.Load(pfx ?? Pfx, "pw", Certificate.CertificateKeyLocation.CRYPT_USER_KEYSET);
            return cert;
        }
    }

    public class CertificateTests
    {
        /// <summary>
        /// The wrapper reports serial and thumbprint as lowercase hex and the public key as Base64
        /// SubjectPublicKeyInfo.
        /// </summary>
        static void AssertSame(X509Certificate2 expected, Certificate actual)
        {
            Assert.Equal(expected.SubjectName.Decode(X500DistinguishedNameFlags.None), actual.Subject);
            Assert.Equal(expected.IssuerName.Decode(X500DistinguishedNameFlags.None), actual.Issuer);
            Assert.Equal(expected.SerialNumber.ToLower(), actual.SerialNumber);
            Assert.Equal(expected.Thumbprint.ToLower(), actual.ThumbPrint);
            Assert.Equal(expected.NotBefore, actual.NotBefore);
            Assert.Equal(expected.NotAfter, actual.NotAfter);
            Assert.Equal(Convert.ToBase64String(expected.PublicKey.ExportSubjectPublicKeyInfo()), actual.PublicKey);
        }

        [Fact]
        public void LoadsAPfxWithItsKeyAndIssuer()
        {
            Certificate cert = TestCertificates.Load();
            Assert.True(cert.HasPrivateKey);
            AssertSame(TestCertificates.Leaf, cert);
            Assert.Equal("O=EASendMail Tests, CN=EASendMail Test CA", cert.IssuerCertificates.Single().Subject);
            // The issuer came from CaOnly, so it arrives without a key.
            Assert.False(cert.IssuerCertificates[0].HasPrivateKey);
            cert.Unload();
            Assert.False(cert.HasCertificate);

            var wrong = new Certificate();
            var error = Assert.Throws<Win32Exception>(() => wrong.Load(TestCertificates.Pfx, "bad", Certificate.CertificateKeyLocation.CRYPT_USER_KEYSET));
            Assert.Equal(86, error.NativeErrorCode);
        }

        [Fact]
        public void LoadsEncodedBytesFilesAndChains()
        {
            var fromBytes = new Certificate();
            fromBytes.Load(TestCertificates.Leaf.RawData);
            AssertSame(TestCertificates.Leaf, fromBytes);
            Assert.False(fromBytes.HasPrivateKey);

            var fromFile = new Certificate();
            fromFile.Load(TestCertificates.Cer);
            Assert.Equal(TestCertificates.Leaf.Thumbprint.ToLower(), fromFile.ThumbPrint);

            var auto = new Certificate();
            // The chain file holds both the CA and the leaf, and the leaf is the one picked.
            auto.LoadEncryptCertAuto(TestCertificates.Chain);
            Assert.Equal(TestCertificates.Leaf.Thumbprint.ToLower(), auto.ThumbPrint);
            // A second object sharing the handle must still read the certificate after the first
            // is unloaded.
            var kept = new Certificate { Handle = auto.Handle };
            auto.Unload();
            Assert.Equal(TestCertificates.Leaf.Thumbprint.ToLower(), kept.ThumbPrint);

            var bySubject = new Certificate();
            // Subject matching ignores case and matches part of the name: "test ca" finds
            // "EASendMail Test CA".
            bySubject.LoadbySubject(TestCertificates.Chain, "test ca");
            Assert.Equal(TestCertificates.Ca.Thumbprint.ToLower(), bySubject.ThumbPrint);
            Assert.Equal(unchecked((int)0x80092004), Assert.Throws<Win32Exception>(() => bySubject.LoadbySubject(TestCertificates.Chain, "nobody")).NativeErrorCode);
            Assert.Equal(2, Assert.Throws<Win32Exception>(() => new Certificate().Load("/nonexistent.cer")).NativeErrorCode);
        }

        [Fact]
        public void FindsCertificatesInAStoreNewestFirst()
        {
            // Requires EASENDMAIL_CERT_STORE_DIR to be set; each store is a folder under it, here
            // "My".
            string store = Path.Combine(Environment.GetEnvironmentVariable("EASENDMAIL_CERT_STORE_DIR"), "My");
            Directory.CreateDirectory(store);
            File.WriteAllBytes(Path.Combine(store, "ca.cer"), TestCertificates.Ca.RawData);
            // Exported as PFX so the store copy keeps the leaf's private key, which FindSubject
            // below relies on.
            File.WriteAllBytes(Path.Combine(store, "leaf.pfx"), TestCertificates.Leaf.Export(X509ContentType.Pkcs12));
            File.WriteAllBytes(Path.Combine(store, "recipient.cer"), TestCertificates.Recipient.RawData);

            // All three subjects contain the organization name, and results come newest NotBefore
            // first.
            Certificate[] found = Certificate.FindCertificates("EASendMail Tests", Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "My");
            Assert.Equal(new[] { TestCertificates.Recipient, TestCertificates.Leaf, TestCertificates.Ca }.Select(c => c.Thumbprint.ToLower()), found.Select(c => c.ThumbPrint));
            Assert.Equal(TestCertificates.Ca.Thumbprint.ToLower(), found[0].IssuerCertificates.Single().ThumbPrint);

            var signer = new Certificate();
            signer.FindSubject("Leaf Signer", Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "My");
            Assert.True(signer.HasPrivateKey);
            // The CA is self-signed, so the chain stops after one issuer.
            Assert.Single(signer.IssuerCertificates);

            // the issuers of an issuer are looked up from the start of the store, wherever they stand
            string chain = Path.Combine(Environment.GetEnvironmentVariable("EASENDMAIL_CERT_STORE_DIR"), "Chain");
            Directory.CreateDirectory(chain);
            File.WriteAllText(Path.Combine(chain, "cas.pem"), TestCertificates.Ca.ExportCertificatePem() + "\n" + TestCertificates.Intermediate.ExportCertificatePem());
            File.WriteAllBytes(Path.Combine(chain, "issued.cer"), TestCertificates.IssuedByIntermediate.RawData);
            Certificate issued = Certificate.FindCertificates("Issued By", Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "Chain").Single();
            // Nearest issuer first, then its own issuer.
            Assert.Equal(new[] { TestCertificates.Intermediate, TestCertificates.Ca }.Select(c => c.Thumbprint.ToLower()), issued.IssuerCertificates.Select(c => c.ThumbPrint));

            // No match, a missing store and an LDAP store all end in Win32Exception.
            Assert.Throws<Win32Exception>(() => Certificate.FindCertificates("nobody", Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "My"));
            Assert.Throws<Win32Exception>(() => Certificate.FindCertificates("x", Certificate.CertificateStoreLocation.CERT_SYSTEM_STORE_CURRENT_USER, "NoSuchStore"));
            Assert.Throws<Win32Exception>(() => Certificate.FindCertificates("x", Certificate.CertificateStoreLocation.CERT_STORE_PROV_LDAP_STORE, "ldap://127.0.0.1/x"));
        }

        [Fact]
        public void SignaturesAndEnvelopesOpenWithDotNet()
        {
            Certificate signer = TestCertificates.Load();
            Assert.Equal(TestCertificates.Leaf.Thumbprint.ToLower(), signer.ThumbPrint);
            byte[] content = Encoding.UTF8.GetBytes("signed content\r\n");
            // The issuer certificates passed here end up in the signature's certificate set, as
            // checked below.
            byte[] signature = CryptoInterop.CreateSignature(signer.Handle, signer.IssuerCertificates, content, "", true, true, SignatureHashAlgorithmType.SHA256);
            // Detached: the content is supplied here and is not inside the signature.
            var signed = new SignedCms(new ContentInfo(content), true);
            signed.Decode(signature);
            // Checks only the signature, because the test CA is not trusted by the system.
            signed.CheckSignature(true);
            Assert.Equal(TestCertificates.Leaf.Thumbprint, signed.SignerInfos[0].Certificate.Thumbprint);
            // OID of SHA-256, matching the hash asked for.
            Assert.Equal("2.16.840.1.101.3.4.2.1", signed.SignerInfos[0].DigestAlgorithm.Value);
            Assert.Contains(signed.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == TestCertificates.Ca.Thumbprint);

            Certificate recipient = TestCertificates.Load(TestCertificates.RecipientPfx);
            byte[] envelope = CryptoInterop.EncryptMessage(new[] { recipient.Handle }, content, EncryptionAlgorithmType.ENCRYPTION_ALGORITHM_AES128);
            var enveloped = new EnvelopedCms();
            enveloped.Decode(envelope);
            // OID of AES-128 in CBC mode, matching ENCRYPTION_ALGORITHM_AES128.
            Assert.Equal("2.16.840.1.101.3.4.1.2", enveloped.ContentEncryptionAlgorithm.Oid.Value);
            enveloped.Decrypt(new X509Certificate2Collection(TestCertificates.Recipient));
            Assert.Equal(content, enveloped.ContentInfo.Content);
        }

        [Fact]
        public void SignatureHelperSignsWithTheCertificateKey()
        {
            Certificate signer = TestCertificates.Load();
            var helper = new SignatureHelper(signer.Handle);
            byte[] data = Encoding.ASCII.GetBytes("from:a@a.test\r\nsubject:hi\r\n");
            helper.InitializeHash(0x8004);
            helper.HashData(data, 0, data.Length);
            // SignHash returns the signature as Base64.
            byte[] signature = Convert.FromBase64String(helper.SignHash());
            helper.Clear();
            // A raw PKCS#1 v1.5 signature over SHA-1 of the hashed bytes, checked with the leaf's
            // public key.
            Assert.True(TestCertificates.Leaf.GetRSAPublicKey().VerifyData(data, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

            // Issuer certificates come without a private key, so a signer built on one fails at
            // InitializeHash.
            Assert.Throws<Win32Exception>(() => new SignatureHelper(TestCertificates.Load().IssuerCertificates[0].Handle).InitializeHash(0x8004));
        }
    }
}
