/*
 * Keeps this device's P-256 key and self-signed certificate in device.pfx. On first use,
 * LoadOrCreate creates a certificate and stores it through Import. It then always reads the file
 * back, so a created certificate and an imported one are loaded the same way. The other methods
 * sign text with the private key, export the public key as PEM, and give the SHA-256 hex
 * fingerprint that TunnelAgent reports and passes to the prompt.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Garrobex.Tunnel.Agent.Core;

/// <summary>
/// The device's self-signed certificate; its private key stays in a PFX file in the given folder,
/// or beside the config when no folder is given.
/// </summary>
public static class EndToEndIdentity
{
    const string FileName = "device.pfx";

    public static X509Certificate2 LoadOrCreate(string? folder)
    {
        var path = PathIn(folder);
        if (!File.Exists(path))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=Garrobex Tunnel " + Environment.MachineName, key, HashAlgorithmName.SHA256);
            // Validity starts a day in the past, so a peer whose clock is up to a day behind still
            // sees the certificate as valid; it lasts ten years.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Import(created.Export(X509ContentType.Pfx), folder);
        }
        // Exportable lets the private key be exported again from the loaded copy.
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
    }

    public static void Import(byte[] pfx, string? folder)
    {
        // Loading first refuses bytes that are not a certificate with its private key.
        using (var certificate = X509CertificateLoader.LoadPkcs12(pfx, null))
            if (!certificate.HasPrivateKey) throw new ArgumentException("Certificado sem chave privada.");
        var path = PathIn(folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Overwrites any existing device.pfx, which replaces the device identity and so its
        // fingerprint.
        File.WriteAllBytes(path, pfx);
    }

    public static string ExportPublicKeyPem(X509Certificate2 certificate) =>
        PemEncoding.WriteString("PUBLIC KEY", certificate.PublicKey.ExportSubjectPublicKeyInfo());

    public static string SignUtf8(X509Certificate2 certificate, string text)
    {
        // Each call returns a new key object, which is disposed after signing; the call gives null
        // when the certificate's key is not ECDsa or has no private part.
        using var key = certificate.GetECDsaPrivateKey() ?? throw new InvalidOperationException("Certificado sem chave privada.");
        // .NET's ECDsa.SignData gives the IEEE P1363 form, r followed by s, which is 64 bytes for
        // P-256 before Base64.
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));
    }

    public static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256));

    /// <summary>
    /// With no folder, the file goes beside the config at DefaultPath.
    /// </summary>
    static string PathIn(string? folder) => Path.Combine(folder ?? Path.GetDirectoryName(AgentConfig.DefaultPath)!, FileName);
}
