using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Zallalia.JinglePlayer.Services;

/// <summary>
/// The members of CertificateRequest that AndroidRemoteServer calls, built with BouncyCastle: Mono lacks the framework
/// class, and Mono cannot read back what X509Certificate2.Export(Pfx) writes there. Same code on Windows and Mono.
/// </summary>
internal sealed class CertificateRequest(string subject, RSA key, HashAlgorithmName hash, RSASignaturePadding _)
{
    public List<System.Security.Cryptography.X509Certificates.X509Extension> CertificateExtensions { get; } = [];

    /// <summary>A self-signed certificate (PKCS#1 padding) whose Export(Pfx) is a PKCS#12 with the key under an empty password.</summary>
    public X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        var pair = DotNetUtilities.GetRsaKeyPair(key);
        var generator = new X509V3CertificateGenerator();
        generator.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1, RandomNumberGenerator.GetBytes(16)));
        generator.SetIssuerDN(new X509Name(subject)); generator.SetSubjectDN(new X509Name(subject));
        generator.SetNotBefore(notBefore.UtcDateTime); generator.SetNotAfter(notAfter.UtcDateTime);
        generator.SetPublicKey(pair.Public);
        foreach (var extension in CertificateExtensions) generator.AddExtension(extension.Oid.Value, extension.Critical, Asn1Object.FromByteArray(extension.RawData));
        var certificate = generator.Generate(new Asn1SignatureFactory(hash.Name + "WITHRSA", pair.Private));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("remote", new AsymmetricKeyEntry(pair.Private), [new X509CertificateEntry(certificate)]);
        using var pfx = new MemoryStream();
        store.Save(pfx, [], new SecureRandom());
        return new Created(certificate.GetEncoded(), pfx.ToArray());
    }

    sealed class Created(byte[] certificate, byte[] pfx) : X509Certificate2(certificate)
    {
        public override byte[] Export(X509ContentType contentType) => contentType == X509ContentType.Pfx ? pfx : base.Export(contentType);
    }
}
