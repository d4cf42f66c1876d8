using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Skyline.SkylineUtilities;
using Opc.Ua;
using Opc.Ua.Configuration;

namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// The OPC UA application instance of the service, with the security policies and transports
    /// that its client workers accept for an endpoint.
    /// </summary>
    public class ExtendedApplicationInstance
    {
        private const string _securityPoliciesConfigName = "SupportedSecurityPolicies";
        private const string _transportSchemesConfigName = "SupportedTransportSchemes";

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedApplicationInstance"/> class.
        /// </summary>
        /// <param name="applicationInstance">The OPC UA application instance.</param>
        public ExtendedApplicationInstance(ApplicationInstance applicationInstance)
        {
            OpcUAApplicationInstance = applicationInstance;
            SupportedSecurityPolicies = new List<string>
            {
                SecurityPolicies.None,
                SecurityPolicies.Basic128Rsa15,
                SecurityPolicies.Basic256,
                SecurityPolicies.Basic256Sha256
            };
            SupportedTransportSchemes = new List<string> { Profiles.UaTcpTransport };
        }

        /// <summary>
        /// The OPC UA application instance.
        /// </summary>
        public ApplicationInstance OpcUAApplicationInstance { get; }

        /// <summary>
        /// Security policy URIs an endpoint may use.
        /// </summary>
        public List<string> SupportedSecurityPolicies { get; private set; }

        /// <summary>
        /// Transport profile URIs an endpoint may use.
        /// </summary>
        public List<string> SupportedTransportSchemes { get; private set; }

        /// <summary>
        /// Applies the service's configuration section: comma-separated URIs under
        /// SupportedSecurityPolicies and SupportedTransportSchemes replace the defaults.
        /// </summary>
        /// <param name="configSection">The service's configuration section.</param>
        public void SetSkylineConfiguration(Dictionary<string, string> configSection)
        {
            SupportedSecurityPolicies = GetList(configSection, _securityPoliciesConfigName, SupportedSecurityPolicies);
            SupportedTransportSchemes = GetList(configSection, _transportSchemesConfigName, SupportedTransportSchemes);
        }

        private static List<string> GetList(Dictionary<string, string> configSection, string key, List<string> defaultValues)
        {
            string value = ConfigurationManagerService.GetValue(configSection, key, string.Empty);
            if (String.IsNullOrWhiteSpace(value))
            {
                return defaultValues;
            }
            return value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }
    }
}
