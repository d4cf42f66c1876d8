// Stand-in for the OPC UA .NET stack's ApplicationInstance (Opc.Ua.Configuration): loads the service's XML
// configuration file and loads, or creates and keeps, the application's self-signed certificate.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Opc.Ua.Configuration;

/// <summary>Loads the application configuration and its certificate.</summary>
public class ApplicationInstance
{
    public string ApplicationName { get; set; }
    public ApplicationType ApplicationType { get; set; }
    public string ConfigSectionName { get; set; }
    public ApplicationConfiguration ApplicationConfiguration { get; set; }

    /// <summary>
    /// Reads ApplicationName, ApplicationUri, ProductUri, SecurityConfiguration/ApplicationCertificate/{StorePath,
    /// SubjectName} and SecurityConfiguration/TrustedPeerCertificates/StorePath (relative to the file's folder).
    /// </summary>
    public Task<ApplicationConfiguration> LoadApplicationConfiguration(string filePath, bool silent)
    {
        // Only the elements named in the summary are read and silent is ignored, whereas the
        // library's loader deserializes the whole configuration file.
        XElement root = XDocument.Load(filePath).Root;
        string dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        string Get(params string[] path)
        {
            XElement e = root;
            foreach (string name in path) e = e?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            return string.IsNullOrWhiteSpace(e?.Value) ? null : e.Value.Trim();
        }
        string Store(string path) => path == null ? null : Path.GetFullPath(Path.Combine(dir, Environment.ExpandEnvironmentVariables(path)));

        var config = new ApplicationConfiguration
        {
            ApplicationName = Get("ApplicationName") ?? ApplicationName,
            ApplicationUri = Get("ApplicationUri") ?? $"urn:{Dns.GetHostName()}:{ApplicationName}",
            ProductUri = Get("ProductUri"),
            ApplicationType = ApplicationType
        };
        config.SecurityConfiguration.ApplicationCertificate.StorePath = Store(Get("SecurityConfiguration", "ApplicationCertificate", "StorePath") ?? "pki/own");
        config.SecurityConfiguration.ApplicationCertificate.SubjectName = Get("SecurityConfiguration", "ApplicationCertificate", "SubjectName") ?? "CN=" + config.ApplicationName;
        config.SecurityConfiguration.TrustedPeerCertificates.StorePath = Store(Get("SecurityConfiguration", "TrustedPeerCertificates", "StorePath") ?? "pki/trusted");
        ApplicationConfiguration = config;
        return Task.FromResult(config);
    }

    /// <summary>
    /// Loads the application certificate from the own store, or creates it (self-signed, RSA-2048, SHA-256, the
    /// application URI in its subject alternative name); writes PEM copies for the bridge; creates the trusted store.
    /// </summary>
    public Task<bool> CheckApplicationInstanceCertificate(bool silent, ushort minimumKeySize)
    {
        ApplicationConfiguration config = ApplicationConfiguration;
        CertificateIdentifier id = config.SecurityConfiguration.ApplicationCertificate;
        string privateDir = Path.Combine(id.StorePath, "private"), certsDir = Path.Combine(id.StorePath, "certs");
        string pfx = Path.Combine(privateDir, "application.pfx");
        Directory.CreateDirectory(privateDir);
        Directory.CreateDirectory(certsDir);
        Directory.CreateDirectory(Path.Combine(config.SecurityConfiguration.TrustedPeerCertificates.StorePath, "certs"));

        X509Certificate2 cert = File.Exists(pfx) ? X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable) : null;
        if (cert == null || cert.NotAfter < DateTime.Now || cert.GetRSAPublicKey().KeySize < Math.Max(2048, (int)minimumKeySize))
        {
            cert = CreateCertificate(config, id.SubjectName);
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx));
            File.WriteAllBytes(Path.Combine(certsDir, "application.der"), cert.RawData);
        }
        using (RSA key = cert.GetRSAPrivateKey())
        {
            // Writing these PEM copies of the key and certificate is done only by this stub; the
            // library's ApplicationInstance writes no such files.
            WritePrivate(Path.Combine(privateDir, "bridge_key.pem"), key.ExportPkcs8PrivateKeyPem());
        }
        WritePrivate(Path.Combine(privateDir, "bridge_cert.pem"), cert.ExportCertificatePem());
        id.Certificate = cert;
        id.RawData = cert.RawData;
        return Task.FromResult(true);
    }

    private static X509Certificate2 CreateCertificate(ApplicationConfiguration config, string subjectName)
    {
        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest(new X500DistinguishedName(subjectName), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation |
            X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1"), new Oid("1.3.6.1.5.5.7.3.2") }, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri(config.ApplicationUri));
        san.AddDnsName(Dns.GetHostName());
        request.CertificateExtensions.Add(san.Build());
        var ski = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
        request.CertificateExtensions.Add(ski);
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(ski));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    private static void WritePrivate(string path, string text)
    {
        File.WriteAllText(path, text);
        // On systems other than Windows, the key and certificate files are limited to owner read
        // and write (mode 600).
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
