// Stand-in for the OPC UA .NET stack's application configuration and certificate validation (Opc.Ua):
// the settings read from the service's XML file, and server certificates checked against the trusted store.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Opc.Ua;

/// <summary>The application's names, URIs and security settings.</summary>
public class ApplicationConfiguration
{
    public ApplicationConfiguration() { CertificateValidator = new CertificateValidator(this); }
    public string ApplicationName { get; set; }
    public string ApplicationUri { get; set; }
    public string ProductUri { get; set; }
    public ApplicationType ApplicationType { get; set; }
    public SecurityConfiguration SecurityConfiguration { get; set; } = new SecurityConfiguration();
    public CertificateValidator CertificateValidator { get; set; }

    /// <summary>The application part of a bridge request: names, PEM files, node-opcua's PKI folder.</summary>
    internal JsonObject BridgeArgs()
    {
        string own = SecurityConfiguration.ApplicationCertificate.StorePath;
        string cert = own == null ? null : Path.Combine(own, "private", "bridge_cert.pem");
        bool ready = cert != null && File.Exists(cert);
        return new JsonObject
        {
            ["appName"] = ApplicationName, ["appUri"] = ApplicationUri,
            ["cert"] = ready ? cert : null, ["key"] = ready ? Path.Combine(own, "private", "bridge_key.pem") : null,
            ["pki"] = ready ? Path.Combine(own, "bridge") : null
        };
    }
}

public class SecurityConfiguration
{
    public CertificateIdentifier ApplicationCertificate { get; set; } = new CertificateIdentifier();
    public CertificateTrustList TrustedPeerCertificates { get; set; } = new CertificateTrustList();
}

/// <summary>Where a certificate is stored, and the certificate once loaded.</summary>
public class CertificateIdentifier
{
    public string StorePath { get; set; }
    public string SubjectName { get; set; }
    public X509Certificate2 Certificate { get; set; }
    public byte[] RawData { get; set; }
}

/// <summary>A folder of trusted certificates (files in its certs subfolder).</summary>
public class CertificateTrustList
{
    public string StorePath { get; set; }
}

public delegate void CertificateValidationEventHandler(CertificateValidator sender, CertificateValidationEventArgs e);

public class CertificateValidationEventArgs : EventArgs
{
    public CertificateValidationEventArgs(ServiceResult error, X509Certificate2 certificate) { Error = error; Certificate = certificate; }
    public ServiceResult Error { get; }
    public X509Certificate2 Certificate { get; }
    public bool Accept { get; set; }
}

/// <summary>Trusts a certificate found (same thumbprint) in the trusted store and within its dates.</summary>
public class CertificateValidator
{
    private readonly ApplicationConfiguration _configuration;
    internal CertificateValidator(ApplicationConfiguration configuration) { _configuration = configuration; }

    public event CertificateValidationEventHandler CertificateValidation;

    /// <summary>
    /// This stub checks only the validity dates and whether a file in the trusted store's certs
    /// folder has the same thumbprint. The OPC UA .NET stack also builds and checks the issuer
    /// chain before it raises CertificateValidation.
    /// </summary>
    public void Validate(X509Certificate2 certificate)
    {
        DateTime now = DateTime.Now;
        uint error = StatusCodes.Good;
        if (now < certificate.NotBefore || now > certificate.NotAfter) error = StatusCodes.BadCertificateTimeInvalid;
        else if (!IsInTrustedStore(certificate)) error = StatusCodes.BadCertificateUntrusted;
        if (error == StatusCodes.Good) return;

        var e = new CertificateValidationEventArgs(new ServiceResult(error, $"Certificate '{certificate.Subject}' ({certificate.Thumbprint}) is not trusted or not valid now."), certificate);
        CertificateValidation?.Invoke(this, e);
        if (!e.Accept) throw new ServiceResultException(e.Error);
    }

    private bool IsInTrustedStore(X509Certificate2 certificate)
    {
        string store = _configuration.SecurityConfiguration.TrustedPeerCertificates.StorePath;
        string dir = store == null ? null : Path.Combine(Environment.ExpandEnvironmentVariables(store), "certs");
        if (dir == null || !Directory.Exists(dir)) return false;
        return Directory.GetFiles(dir).Any(file =>
        {
            try
            {
                using X509Certificate2 c = X509CertificateLoader.LoadCertificateFromFile(file);
                return c.Thumbprint == certificate.Thumbprint;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        });
    }
}
