/*
 * Manages certificates for an OPC UA application through the SDK's ApplicationInstance and its
 * configuration. It saves, lists and deletes peer certificate files in a "certs" folder under the
 * configured trusted store path, and describes certificates as SslCertificateInfoModel records.
 * Certificate data is parsed with X509Certificate2 and checked with the configuration's
 * CertificateValidator. A failed validation only marks a record untrusted, while data that cannot
 * be parsed is refused. It also checks the application's own certificate and decides which peer
 * validation errors still let a session start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using NationalInstruments.Skyline.OpcClient.Errors;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using Opc.Ua;
using Opc.Ua.Configuration;

namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Saves and handles the certificates based on the OPC-UA SDK
    /// </summary>
    public class OpcSslCertificateManager
    {
        /// <summary>
        /// The application root for the trusted certificate store
        /// </summary>
        private string TrustedCertificatesStorePath
        {
            get
            {
                // Environment variables in the configured store path are expanded first. For
                // example, a StorePath of "%BASE%\trusted" becomes the value of BASE followed by
                // "\trusted\certs".
                var appInstancePath = Environment.ExpandEnvironmentVariables(_appConfig.SecurityConfiguration.TrustedPeerCertificates.StorePath);
                return Path.Combine(appInstancePath, "certs");
            }
        }

        private ApplicationInstance _appInstance;
        private ApplicationConfiguration _appConfig;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="instance">OPC application instance</param>
        public OpcSslCertificateManager(ApplicationInstance instance)
        {
            _appInstance = instance;
            // Captured once; every path and validation below reads this configuration.
            _appConfig = _appInstance.ApplicationConfiguration;
        }

        /// <summary>
        /// Request the application certificate from the local certificate store 
        /// </summary>
        internal CertificateIdentifier GetApplicationCertificate()
        {
            // Returns the identifier from the configuration as is; nothing here loads or checks
            // the certificate itself.
            return _appConfig.SecurityConfiguration.ApplicationCertificate;
        }

        /// <summary>
        /// Save the rawData into trusted certificate store
        /// </summary>
        /// <param name="certificateRawData">Binary certificate data</param>
        /// <param name="fileName">File name to save</param>
        /// <returns>SSL certificate information <see cref="SslCertificateInfoModel"/> </returns>
        internal ResultTuple<SslCertificateInfoModel> SaveOpcServerCertificateInTrustedCertificateStore(byte[] certificateRawData, string fileName)
        {
            try
            {
                // Parsing and validation happen before anything is written, so unparsable data
                // never reaches the store. Data that fails validation is still saved, with
                // IsCertificateTrusted false.
                var certificateInfoResult = GetCertificateInfo(certificateRawData);
                if (certificateInfoResult.HasError)
                {
                    return certificateInfoResult;
                }

                var certificateInfo = certificateInfoResult.Result;

                // WriteAllBytes replaces an existing file of the same name, and fileName is
                // combined with the store path as given. Name is set only after the write
                // succeeds.
                File.WriteAllBytes(Path.Combine(TrustedCertificatesStorePath, fileName), certificateRawData);
                certificateInfo.Name = fileName;

                return new ResultTuple<SslCertificateInfoModel>(certificateInfo);
            }
            catch (IOException)
            {
                // Only IOException becomes an InternalError here; other exceptions from the write
                // reach the caller.
                return new ResultTuple<SslCertificateInfoModel>(new Error(OpcClientErrorCodes.InternalError, "Error while saving the certificate"));
            }
        }

        /// <summary>
        /// Remove the server certificate from trusted certificate store
        /// </summary>
        /// <param name="certificateInfo">Certificate to delete</param>
        internal void RemoveOpcServerCertificate(SslCertificateInfoModel certificateInfo)
        {
            // A null model or an empty Name means there is nothing to delete.
            if (string.IsNullOrEmpty(certificateInfo?.Name))
            {
                return;
            }

            // Builds the same path as TrustedCertificatesStorePath. A missing file is ignored
            // silently, whereas DeleteFileFromTrustedStore reports it.
            var filePath = Path.Combine(Environment.ExpandEnvironmentVariables(_appConfig.SecurityConfiguration.TrustedPeerCertificates.StorePath), "certs", certificateInfo.Name);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Returns a list of certificate information SSL certificate saved in the trusted store
        /// </summary>
        internal IEnumerable<SslCertificateInfoModel> GetCertificateInfoFromTrustedStore()
        {
            var paths = Directory.GetFiles(TrustedCertificatesStorePath).ToList();
            // x is a string, so the private path overload runs. Select is lazy, so each file is
            // opened and validated only when the sequence is enumerated, and again on every
            // enumeration. Unreadable files yield null entries rather than being skipped.
            return paths.Select(x => GetCertificateInfo(x));
        }

        /// <summary>
        /// Deletes a certificate file from trusted store
        /// </summary>
        /// <param name="fileToDelete">File to delete</param>
        /// <returns>MessageBus <see cref="Error"/> </returns>
        internal Error DeleteFileFromTrustedStore(string fileToDelete)
        {
            try
            {
                var filePath = Path.Combine(TrustedCertificatesStorePath, fileToDelete);
                // A missing file is reported as InternalError, and an IOException from the delete
                // returns its own message.
                if (!File.Exists(filePath))
                {
                    return new Error(OpcClientErrorCodes.InternalError, "File not found.");
                }

                File.Delete(filePath);
            }
            catch (IOException e)
            {
                return new Error(OpcClientErrorCodes.InternalError, e.Message);
            }

            return null;
        }

        /// <summary>
        /// Gets the certificate information from a file path certificate file
        /// </summary>
        /// <param name="filePath">Certificate file path</param>
        /// <returns>OPC SSL certificate information<see cref="SslCertificateInfoModel"/> </returns>
        private SslCertificateInfoModel GetCertificateInfo(string filePath)
        {
            var isCertificateTrusted = true;

            X509Certificate2 x509Certificate = null;

            // Accepts either a full path or a bare file name; a name not found as given is looked
            // up inside the trusted store.
            if (!File.Exists(filePath))
            {
                filePath = Path.Combine(TrustedCertificatesStorePath, filePath);
            }

            try
            {
                x509Certificate = new X509Certificate2(filePath);
                // Validate throws ServiceResultException when the certificate is not trusted,
                // which only clears the flag. By then the certificate object exists, so it is
                // always set when the model is built below.
                _appConfig.CertificateValidator.Validate(x509Certificate);
            }
            catch (ServiceResultException)
            {
                isCertificateTrusted = false;
            }
            catch (IOException)
            {
                // Unreadable or unparsable files give null instead of a model.
                return null;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return null;
            }

            var fileName = Path.GetFileName(filePath);

            // Id and Name are both the file name, so a record's Name can be handed back to
            // RemoveOpcServerCertificate or DeleteFileFromTrustedStore.
            return new SslCertificateInfoModel
            {
                Id = fileName,
                Name = fileName,
                SubjectName = x509Certificate.Subject,
                IssuerName = x509Certificate.Issuer,
                ValidFrom = x509Certificate.NotBefore.ToString(),
                ValidTo = x509Certificate.NotAfter.ToString(),
                Thumbprint = x509Certificate.Thumbprint,
                IsCertificateTrusted = isCertificateTrusted
            };
        }

        /// <summary>
        /// Gets the certificate information from a certificate binary data
        /// </summary>
        /// <param name="rawData">Certificate data</param>
        /// <returns>OPC SSL certificate information<see cref="SslCertificateInfoModel"/> </returns>
        internal ResultTuple<SslCertificateInfoModel> GetCertificateInfo(byte[] rawData)
        {
            Error error = null;

            // Null or empty data is rejected as BadCertificateFile without an attempt to parse it.
            if (rawData == null || rawData.Length == 0)
            {
                error = new Error(OpcClientErrorCodes.BadCertificateFile);
                return new ResultTuple<SslCertificateInfoModel>(error);
            }

            bool isCertificateTrusted = true;

            X509Certificate2 x509Certificate = null;
            try
            {
                x509Certificate = new X509Certificate2(rawData);
                _appConfig.CertificateValidator.Validate(x509Certificate);
            }
            catch (ServiceResultException)
            {
                isCertificateTrusted = false;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A parse failure leaves x509Certificate null, and the early return below keeps it
                // from being dereferenced.
                error = new Error(OpcClientErrorCodes.BadCertificateFile);
            }

            if (error != null)
            {
                return new ResultTuple<SslCertificateInfoModel>(error);
            }

            // Name is left empty and Id unset; SaveOpcServerCertificateInTrustedCertificateStore
            // fills in Name with the file name.
            return new ResultTuple<SslCertificateInfoModel>(new SslCertificateInfoModel
            {
                Name = string.Empty,
                SubjectName = x509Certificate.Subject,
                IssuerName = x509Certificate.Issuer,
                ValidFrom = x509Certificate.NotBefore.ToString(),
                ValidTo = x509Certificate.NotAfter.ToString(),
                Thumbprint = x509Certificate.Thumbprint,
                IsCertificateTrusted = isCertificateTrusted
            });
        }

        internal async Task<bool> ValidateCertificates()
        {
            // Asks the application instance to check its own certificate. A false result becomes
            // an exception, so the method either returns true or throws.
            bool certOK = await _appInstance.CheckApplicationInstanceCertificate(false, 0);

            if (!certOK)
            {
                throw new Exception("Application instance certificate invalid!");
            }

            return true;
        }

        /// <summary>
        /// Accept the valid untrusted certificates in order to start a session
        /// If certificate is invalid we stop the session
        /// </summary>
        /// <param name="validator">OPC certificate validator</param>
        /// <param name="e">Event args for certificate validation</param>
        /// <returns>True if ok, False otherwise</returns>
        internal bool UntrustedCertificateEventHandler(CertificateValidator validator, CertificateValidationEventArgs e)
        {
            // Only BadCertificateUntrusted is accepted, so a certificate that is otherwise valid
            // but not in the trusted store lets the session start. Any other validation error
            // returns false.
            if (e.Error.StatusCode == StatusCodes.BadCertificateUntrusted)
            {
                return true;
            }

            return false;
        }
    }
}
