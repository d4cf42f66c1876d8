using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.OpcClient.Auth;
using NationalInstruments.Skyline.OpcClient.Errors;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.OpcClient.Model;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml.Linq;

/// <summary>
/// The namespace that contains NI classes for the OPC client
/// </summary>
namespace NationalInstruments.Skyline.OpcClient
{
    /// <summary>
    /// Worker class for the OPC client
    /// </summary>
    public class ClientWorker : IDisposable
    {
        private ITraceLogger _traceLogger;
        private TracePoint _tracePoint;

        /// <summary>
        /// Application instance for OPC client
        /// </summary>
        private readonly ExtendedApplicationInstance _appInstance;

        /// <summary>
        /// OPC UA application configuration
        /// </summary>
        private readonly ApplicationConfiguration _opcConfig;
        private Session _session =null;
        private OpcSslCertificateManager _certManager;
        private ConfiguredEndpoint _endpoint;
        private ClientWorkerStateMachine _stateMachine;
        private ClientWorkerModel _myInfo;
        private const int sessionTimeout = 600000;
        private const int ReconnectPeriod = 10000; 
        private SessionReconnectHandler _reconnectHandler;
        private XElement _browseTree;
        private const uint _browseFilter = 255u;
        private Dictionary<uint, string> _clientHandleToNodeIdMapping = new Dictionary<uint, String>();
        private Subscription _subscription;
        private readonly NodeId _rootElement = ObjectIds.RootFolder;
        private Action<ClientWorker, string, List<TimestampedValue>> _tagPublisher;

        /// <summary>
        /// Default publish interval in milliseconds.
        /// </summary>
        private const int DefaultPublishIntervalInMs = 10000;
        private const string _displayNameAttribute = "DisplayName";
        private const string _browsePathAttribute = "BrowsePath";
        private const string _nodeIdAttribute = "Id";

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientWorker"/> class.
        /// </summary>
        /// <param name="appInstance">Application instance for OPC client</param>
        /// <param name="certManager">Certificate manager instance for OPC client</param>
        /// <param name="info">Client worker model for this client worker</param>
        /// <param name="tagPublisher">Tag publisher (OpcClientService.UpdateTagValueHandler)</param>
        /// <param name="traceLogger">Instance of the message bus logger to log to.</param>
        /// <param name="tracePoint">TracePoint for this instance.</param>
        public ClientWorker(ExtendedApplicationInstance appInstance, OpcSslCertificateManager certManager, ClientWorkerModel info, Action<ClientWorker, string, List<TimestampedValue>> tagPublisher, TracePoint tracePoint, ITraceLogger traceLogger)
        {
            _myInfo = info;
            _appInstance = appInstance;
            _opcConfig = appInstance.OpcUAApplicationInstance.ApplicationConfiguration;
            _endpoint = null;
            _certManager = certManager;
            _stateMachine = new ClientWorkerStateMachine();
            _tagPublisher = tagPublisher;
            _traceLogger = traceLogger;
            _tracePoint = tracePoint;
        }

        /// <summary>
        /// Gets information about this worker
        /// </summary>
        public ClientWorkerModel Info
        {
            get
            {
                _myInfo.State = _stateMachine.State;
                return _myInfo;
            }
        }

        /// <summary>
        /// Initialize the client worker including security and connection.
        /// </summary>
        /// <returns>If their was an error returns it otherwise returns null</returns>
        public async Task<Error> InitializeWorker()
        {
            Error error = ConfigureEndpoint();
            if (error != null)
            {
                return error;
            }

            error = SaveServerCertificate();
            if (error != null)
            {
                return error;
            }

            ResultTuple<UserIdentity> resultUserIdentity = GetUserIdentity();
            if (resultUserIdentity.HasError)
            {
                return resultUserIdentity.Error;
            }

            return await Connect(resultUserIdentity.Result);
        }

        /// <summary>
        /// Log messages to the logger.
        /// </summary>
        /// <param name="message">Message to be logged.</param>
        private void LogMessage(string message)
        {
            if (_traceLogger != null && _tracePoint != null)
            {
                string traceMessage = $"OpcSession:{_myInfo.Url}: {message}";
                _traceLogger.Log(_tracePoint, traceMessage);
            }
        }

        /// <summary>
        /// Configures the endpoint to be used.
        /// </summary>
        /// <returns>Returns null or an error if their is one.</returns>
        private Error ConfigureEndpoint()
        {
            ResultTuple<EndpointDescriptionCollection> discoverResult = DiscoverEndpointsInternal();
            if (discoverResult.HasError)
            {
                return discoverResult.Error;
            }

            EndpointDescriptionCollection endpoints = discoverResult.Result;
            SecurityModeEnum securityMode = _myInfo.Endpoint.SecurityMode;
            string securityPolicy = _myInfo.Endpoint.SecurityPolicy;
            // The policy is matched on the fragment after the last '#' of the URI, the same short
            // form DiscoverEndpoints reports. For example, a URI ending in "#None" matches the
            // policy "None".
            EndpointDescription selectedEndpoint = endpoints.FirstOrDefault(x => x.SecurityMode == Utilities.ToOpcUASecurityModeEnum(securityMode) &&
                x.SecurityPolicyUri.Split('#').Last() == securityPolicy);
            if (selectedEndpoint == null)
            {
                return new Error(OpcClientErrorCodes.UnableToConnect, new[]
                {
                    _myInfo.Url,
                    $"Endpoint with specified security mode \"{securityMode}\" and security policy \"{securityPolicy}\" is not found."
                });
            }

            LogMessage($"Security Mode: {selectedEndpoint.SecurityMode.ToString()}, SecurityPolicy {selectedEndpoint.SecurityPolicyUri.Substring(selectedEndpoint.SecurityPolicyUri.LastIndexOf('#') + 1)}");
            EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(_opcConfig);
            // ConfiguredEndpoint is built from the filtered description, so the user token list in
            // it already excludes types other than Anonymous and UserName.
            _endpoint = new ConfiguredEndpoint(null, selectedEndpoint, endpointConfiguration);

            return null;
        }

        /// <summary>
        /// Saves off the server's certificate.
        /// </summary>
        /// <returns>Error if an error occured, otherwise returns null.</returns>
        private Error SaveServerCertificate()
        {
            // The discovery certificate is stored in the trusted store only once. After that
            // CertificateInfo is set and later initializations skip this step.
            if (_myInfo.CertificateInfo == null &&
                _myInfo.UseDiscoveryCertificate)
            {
                // we have discovery certificate and We have not saved off OPC UA server certificate information. Saving it here!
                byte[] discoveryCertificate = _endpoint.Description.ServerCertificate;
                ResultTuple<SslCertificateInfoModel> certificateInfoResult = _certManager.SaveOpcServerCertificateInTrustedCertificateStore(
                    discoveryCertificate,
                    $"{Guid.NewGuid()}.der"
                );

                if (certificateInfoResult.HasError)
                {
                    return certificateInfoResult.Error;
                }

                _myInfo.CertificateInfo = certificateInfoResult.Result;
            }

            return null;
        }

        /// <summary>
        /// Connects to the OPC UA server using the given credentials.
        /// </summary>
        /// <param name="userIdToken">Authentication information for the OPC UA server.</param>
        /// <returns>Skyline error if an error occurs otherwise null.</returns>
        private async Task<Error> Connect(UserIdentity userIdToken)
        {
            try
            {
                // A null identity fails fast with an error instead of reaching Session.Create.
                if (userIdToken == null)
                {
                    return new Error(OpcClientErrorCodes.UnableToConnect, new[]
                    {
                        _myInfo.Url,
                        "No user token."
                    });
                }
                _session = await Session.Create(
                _opcConfig,
                _endpoint,
                false,
                "OPC UA Console Client",
                    sessionTimeout,
                userIdToken,
                null);

                _session.KeepAlive += Client_KeepAlive;
                _stateMachine.UpdateStateMachine(ClientWorkerState.Connected);
                LogMessage("Created");
            }
            catch (ServiceResultException exception)
            {
                HandleExceptions(exception);
                // On connect failure the stored server certificate is removed, so a rejected
                // server does not stay trusted.
                _certManager.RemoveOpcServerCertificate(_myInfo.CertificateInfo);
                return new Error(OpcClientErrorCodes.UnableToConnect, new[]
                {
                    _myInfo.Url,
                    exception.Message
                });
            }
            catch (UriFormatException exception)
            {
                HandleExceptions(exception);
                _certManager.RemoveOpcServerCertificate(_myInfo.CertificateInfo);
                return new Error(OpcClientErrorCodes.UnableToConnect, new[]
                {
                    _myInfo.Url,
                    exception.Message
                });
            }

            return null;
        }

        /// <summary>
        /// Creates a valid UserIdentity.
        /// </summary>
        /// <returns>ResultTuple with a Result = UserIdentity or an Error containing a reason why it wasn't able to be created.</returns>
        private ResultTuple<UserIdentity> GetUserIdentity()
        {
            UserTokenTypeEnum requestedType = _myInfo.Endpoint.TokenType;
            if (Utilities.ToOpcUAUserTokenTypeEnum(requestedType) == UserTokenType.Anonymous)
            {
                // No need to look up UserTokenPolicy information for anonymous users
                return new ResultTuple<UserIdentity>(new UserIdentity(new AnonymousIdentityToken()));
            }
            else if (Utilities.ToOpcUAUserTokenTypeEnum(requestedType) == UserTokenType.UserName)
            {
                string username = _myInfo.Endpoint.UserName;
                string password = null;
                try
                {
                    // The stored password is expected to be encrypted. A value that cannot be
                    // decrypted yields an InternalError result instead of a session attempt.
                    password = CryptoUtilities.DecryptString(_myInfo.Endpoint.Password);
                }
                catch (Exception exception) when (exception is CryptographicException || 
                    exception is FormatException || exception is ArgumentException)
                {
                    // CryptographicException when the key is compromised
                    // Format, Argument when the password hasn't been encrypted (We can deal with them separately if needed)
                    string errorMessage = $"Decrypting the password: {exception.Message}";
                    return new ResultTuple<UserIdentity>(new Error(OpcClientErrorCodes.InternalError, new[] { errorMessage }));
                }
                string userNameSecurityPolicy = _myInfo.Endpoint.UserTokenSecurityPolicy;
                UserIdentity id = new UserIdentity(username, password);

                // FirstOrDefault returns null when no UserName policy matches the configured
                // security policy; the identity then goes without a policy id, and the stack picks
                // the endpoint's user-name policy by its token type.
                UserTokenPolicy userTokenPolicy = _endpoint.Description.UserIdentityTokens.FirstOrDefault(x => x.SecurityPolicyUri == userNameSecurityPolicy && x.TokenType == UserTokenType.UserName);
                id.PolicyId = userTokenPolicy?.PolicyId;
                return new ResultTuple<UserIdentity>(id);
            }
            // Token types other than Anonymous and UserName are reported as NotSupported.
            string requestedTypeName = $"UserAuthenticationToken of type {requestedType.ToString()}";
            return new ResultTuple<UserIdentity>(new Error(OpcClientErrorCodes.NotSupported, new[] { requestedTypeName }));
        }

        /// <summary>
        /// Event handler for when the _session KeepAliveEventHandler item changes
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event</param>
        private void Client_KeepAlive(Session sender, KeepAliveEventArgs e)
        {
            // A null status counts as good and leaves the worker Connected.
            if ((e.Status != null) && ServiceResult.IsNotGood(e.Status))
            {
                _stateMachine.UpdateStateMachine(ClientWorkerState.Stopped);
                LogMessage($"{e.Status} {sender.OutstandingRequestCount}/{sender.DefunctRequestCount}");

                // Only one reconnect runs at a time. Further bad keep-alives while
                // _reconnectHandler is set change the state to Stopped but do not start another
                // reconnect.
                if (_reconnectHandler == null)
                {
                    _stateMachine.UpdateStateMachine(ClientWorkerState.Reconnecting);
                    LogMessage("--- RECONNECTING ---");
                    _reconnectHandler = new SessionReconnectHandler();
                    _reconnectHandler.BeginReconnect(sender, ReconnectPeriod, Client_ReconnectComplete);
                }
            }
            else
            {
                _stateMachine.UpdateStateMachine(ClientWorkerState.Connected);
            }
        }

        /// <summary>
        /// Handles the event when reconnect is completed.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event.</param>
        private void Client_ReconnectComplete(object sender, EventArgs e)
        {
            // A completion from a handler other than the current one is ignored, so a late
            // callback cannot swap in a stale session.
            if (!ReferenceEquals(sender, _reconnectHandler))
            {
                return;
            }
            // The old session is disposed before the new one is taken from the handler, unless the
            // handler reconnected the same session. The subscriptions are then rebuilt on the
            // current session before the handler is released and the state returns to Connected.
            if (!ReferenceEquals(_session, _reconnectHandler.Session))
            {
                _session.Dispose();
                _session = _reconnectHandler.Session;
            }
            RecreateSubscription();

            _reconnectHandler.Dispose();
            _reconnectHandler = null;
            LogMessage("--- RECONNECTED ---");
            _stateMachine.UpdateStateMachine(ClientWorkerState.Connected);
        }

        /// <summary>
        /// Recreates the subscriptions after a connection loss.
        /// </summary>
        private void RecreateSubscription()
        {
            if (_subscription == null)
            {
                return;
            }

            // The monitored items are captured as OpcMonitoredItem before the old subscription is
            // disposed, because disposing it would lose the list that is needed to re-add them.
            List<OpcMonitoredItem> nodesToMonitor = _subscription.MonitoredItems.Select(x => new OpcMonitoredItem(x)).ToList();
            _subscription.Dispose();
            _subscription = null;

            // _subscription is null at this point, so AddNodesToMonitorInternal creates a fresh
            // subscription on the current session. The successful items are added to the
            // handle-to-node-id mapping and counted again, so their old mappings and count are taken
            // off first.
            _myInfo.NumberOfMonitoredItems -= nodesToMonitor.Count;
            lock (_clientHandleToNodeIdMapping)
            {
                _clientHandleToNodeIdMapping.Clear();
            }
            AddNodesToMonitorInternal(nodesToMonitor);
        }

        /// <summary>
        /// Handle exceptions from the worker.
        /// </summary>
        /// <param name="e">Exception thrown.</param>
        private void HandleExceptions(Exception e)
        {
            LogMessage(e.Message);
            _stateMachine.UpdateStateMachine(ClientWorkerState.Stopped);
        }

        /// <summary>
        /// Discovers the endpoints of a given URL.
        /// </summary>
        /// <returns>A list of EndpointInfo</returns>
        public ResultTuple<IEnumerable<SessionEndpointModel>> DiscoverEndpoints()
        {
            ResultTuple<EndpointDescriptionCollection> endpointResult = DiscoverEndpointsInternal();
            if (endpointResult.HasError)
            {
                return new ResultTuple<IEnumerable<SessionEndpointModel>>(endpointResult.Error);
            }

            return new ResultTuple<IEnumerable<SessionEndpointModel>>(endpointResult.Result.Select(x => 
            {
                SessionEndpointModel endpointInfo = new SessionEndpointModel();
                endpointInfo.SecurityMode = Utilities.FromOpcUASecurityModeEnum(x.SecurityMode);
                endpointInfo.SecurityPolicy = x.SecurityPolicyUri.Split('#').Last();
                endpointInfo.CertificateInfo = ParseDiscoveryCertificate(x.ServerCertificate);
                endpointInfo.SupportedUserIdentities = GetSupportedUserTokens(x).ToList();

                return endpointInfo;
            }));
        }

        /// <summary>
        /// Gets the OPC UA server certificate information for a given certificate data.
        /// </summary>
        /// <param name="certificateData">OPC UA server certificate.</param>
        /// <returns>OPC UA server certificate information.</returns>
        private SslCertificateInfoModel ParseDiscoveryCertificate(byte[] certificateData)
        {
            var certResult = _certManager.GetCertificateInfo(certificateData);
            if (certResult.HasError)
            {
                // Service discovery certificate is invalid.
                return null;
            }
            return certResult.Result;
        }

        /// <summary>
        /// Discovers the endpoints of a given URL.
        /// </summary>
        /// <returns>A list of EndpointInfo</returns>
        private ResultTuple<EndpointDescriptionCollection> DiscoverEndpointsInternal()
        {
            EndpointDescriptionCollection endpoints = new EndpointDescriptionCollection();
            Uri url = Utils.ParseUri(_myInfo.Url);
            EndpointConfiguration endpointConfiguration = EndpointConfiguration.Create(_opcConfig);
            // The operation timeout for endpoint discovery is 10000 ms.
            endpointConfiguration.OperationTimeout = 10000;
            DiscoveryClient client = null;
            try
            {
                client = DiscoveryClient.Create(url, endpointConfiguration);
                endpoints = client.GetEndpoints(null);
            }
            catch (ServiceResultException exception)
            {
                LogMessage($"Could not fetch endpoints from url: {url}. Reason={exception.Message}");
                return new ResultTuple<EndpointDescriptionCollection>(new Error(OpcClientErrorCodes.OpcServerError, new string[]{exception.Message}));
            }
            catch (UriFormatException exception)
            {
                LogMessage($"Could not fetch endpoints from url: {url}. Reason={exception.Message}");
                return new ResultTuple<EndpointDescriptionCollection>(new Error(OpcClientErrorCodes.OpcServerError, new string[] { exception.Message }));
            }
            finally
            {
                // The discovery client is closed on every path, including the error returns.
                client?.Close();
            }

            return new ResultTuple<EndpointDescriptionCollection>(new EndpointDescriptionCollection(endpoints.Where(x => FilterEndpoint(x))));
        }

        /// <summary>
        /// Filters the endpoint based on security policy, transport scheme and user identity token type.
        /// </summary>
        /// <param name="endpoint">Endpoint to filter.</param>
        /// <returns>True if Endpoint is acceptable, otherwise false.</returns>
        private bool FilterEndpoint(EndpointDescription endpoint)
        {
            bool acceptable = _appInstance.SupportedSecurityPolicies.Contains(endpoint.SecurityPolicyUri);
            acceptable = acceptable && _appInstance.SupportedTransportSchemes.Contains(endpoint.TransportProfileUri);

            // Filtering User Tokens if not supported.
            endpoint.UserIdentityTokens.RemoveAll(x => x.TokenType != UserTokenType.Anonymous && x.TokenType != UserTokenType.UserName );
            return acceptable;
        }

        /// <summary>
        /// Gets a list of valid UserTokens for an endpoint.
        /// </summary>
        /// <param name="endpoint">Endpoint to filter.</param>
        /// <returns>List of valid UserTokens.</returns>
        private IEnumerable<SessionUserToken> GetSupportedUserTokens(EndpointDescription endpoint)
        {
            List<SessionUserToken> supportedUserTokens = new List<SessionUserToken>();
            foreach (UserTokenPolicy tokenPolicy in endpoint.UserIdentityTokens)
            {
                // A token policy with an empty security policy URI inherits the endpoint's policy,
                // so it is kept.
                if (string.IsNullOrEmpty(tokenPolicy.SecurityPolicyUri) ||
                    _appInstance.SupportedSecurityPolicies.Contains(tokenPolicy.SecurityPolicyUri))
                {
                    SessionUserToken userToken = new SessionUserToken();
                    userToken.TokenType = Utilities.FromOpcUAUserTokenTypeEnum(tokenPolicy.TokenType);
                    userToken.UserTokenSecurityPolicy = tokenPolicy.SecurityPolicyUri;
                    supportedUserTokens.Add(userToken);
                }
            }
            return supportedUserTokens;
        }

        /// <summary>
        /// Browse the given OPC node on how many levels specified.
        /// </summary>
        /// <param name="browsePath">OPC root node where the browsing should be started.</param>
        /// <param name="maxDepth">The number of levels to be browsed.</param>
        /// <param name="xmlNode">A XmlElement which contains a XML reperentaion of all nodes found.</param>        
        /// <returns>In any error case a Error reference which identified the error. If no eror, null.</returns>        
        public Error BrowseNodeRecursively(string browsePath, int maxDepth, out XElement xmlNode)
        {
            return BrowseNodeRecursively(browsePath, maxDepth, out xmlNode, false);
        }

        public Error BrowseNodeRecursively(string browsePath, int maxDepth, out XElement xmlNode, bool isRefresh)
        {
            xmlNode = null;
            if (_stateMachine.State != ClientWorkerState.Connected)
            {
                return new Error(OpcClientErrorCodes.UnableToConnect, new[] { _myInfo.Url, string.Empty });
            }

            // Once a tree exists it serves as a cache. A node that already has children is
            // returned as is unless isRefresh is set, and otherwise its subtree is browsed again.
            if (_browseTree != null)
            {
                // Reusing the BrowseTree as caching mechanism & search tool
                XElement node = LookupForNodeInBrowseTree(browsePath);
                if (node == null)
                {
                    return new Error(
                    OpcClientErrorCodes.OpcServerError,
                    new[] { $"No node with browse path '{browsePath}' found." });
                }
                if (!isRefresh && node.Elements().Count() > 0)
                {
                    xmlNode = node;
                    return null;
                }
                else
                {
                    // Only the attributes are copied into the new element, so a refresh discards
                    // the old children before browsing again.
                    var replacementNode = new XElement(node.Name);
                    replacementNode.Add(node.Attributes().ToArray());
                    Error err = BrowseNodeRecursively(ref replacementNode, maxDepth);
                    if (err != null)
                    {
                        return err;
                    }
                    // The root has no parent to replace it within, so the cached tree field is
                    // swapped instead.
                    if (node.Name.LocalName == "Root")
                    {
                        _browseTree = replacementNode;
                    }
                    else
                    {
                        node.ReplaceWith(replacementNode);
                    }
                    xmlNode = replacementNode;
                    return null;
                }
            }
            else
            {
                // The old way where the Browsetree not exists
                XElement tree = CreateBrowseTree();
                // The first browse always starts at the root and ignores browsePath. The returned
                // element is a copy, so the caller cannot alter the cache. On a browse error the
                // partial tree is not kept as the cache, and the error is returned.
                Error err = BrowseNodeRecursively(ref tree, maxDepth);
                if (err != null)
                {
                    _browseTree = null;
                    return err;
                }
                xmlNode = new XElement(tree);
                return null;
            }
        }

        /// <summary>
        /// Browse the specified node recusively.
        /// </summary>
        /// <param name="nodeToBrowse">OPC node to browse.</param>
        /// <param name="maxDepth">The depth how deep the hierachy should be browsed.</param>
        /// <returns>In any error case a Error reference which identified the error. If no eror, null.</returns>        
        private Error BrowseNodeRecursively(ref XElement nodeToBrowse, int maxDepth)
        {
            try
            {
                NodeId nodeId;
                if (nodeToBrowse.Name.LocalName == "Root")
                {
                    nodeId = _rootElement;
                }
                else
                {
                    nodeId = ExpandedNodeId.Parse(GetNodeId(nodeToBrowse), _session.NamespaceUris);
                }

                // The browse follows hierarchical references forward only, including subtypes.
                // Continuation points are not followed, so a server that splits a large result
                // returns only the first batch.
                _session.Browse(
                    null,
                    null,
                    nodeId,
                    0u,
                    BrowseDirection.Forward,
                    ReferenceTypeIds.HierarchicalReferences,
                    true,
                    _browseFilter,
                    out byte[] continuationPoint,
                    out ReferenceDescriptionCollection references);

                if (references.Count == 0)
                {
                    nodeToBrowse.SetAttributeValue("IsLeaf", true);
                }
                // A maxDepth of 0 still browses this node to set IsLeaf but adds no children. For
                // example, a depth of 2 yields children and grandchildren.
                if (maxDepth == 0) return null;

                foreach (ReferenceDescription reference in references)
                {
                    string browsePath = GetBrowsePath(nodeToBrowse);
                    XElement newNodeToBrowse = CreateXmlNodeFromOpcNode(reference, browsePath);
                    nodeToBrowse.Add(newNodeToBrowse);
                    // The first child that fails stops the walk, and the partly built subtree is
                    // left in place.
                    Error err = BrowseNodeRecursively(ref newNodeToBrowse, maxDepth - 1);
                    if (err != null)
                    {
                        return err;
                    }
                }
            }
            catch (ServiceResultException exception)
            {
                HandleExceptions(exception);
                return new Error(OpcClientErrorCodes.OpcServerError, new[]
                {
                    exception.Message
                });
            }
            return null;
        }

        /// <summary>
        /// Function that creats the root node element of the browse tree
        /// </summary>
        /// <returns></returns>
        private XElement CreateBrowseTree()
        {
            _browseTree = new XElement("Root");
            _browseTree.SetAttributeValue("IsLeaf", false);
            _browseTree.SetAttributeValue(_nodeIdAttribute, _rootElement.Format());
            _browseTree.SetAttributeValue(_displayNameAttribute, string.Empty);
            _browseTree.SetAttributeValue(_browsePathAttribute, "/");
            return _browseTree;
        }

        /// <summary>
        /// Function to create a browse tree element
        /// </summary>
        /// <param name="node"> Corresponding OPC node element</param>
        /// <param name="parentBrowsePath">Browsepath of the OPC node element</param>
        /// <returns></returns>
        private XElement CreateXmlNodeFromOpcNode(ReferenceDescription node, string parentBrowsePath)
        {
            var xmlNode = new XElement("OpcNode");
            xmlNode.SetAttributeValue(_nodeIdAttribute, node.NodeId.Format());
            xmlNode.SetAttributeValue(_displayNameAttribute, node.DisplayName);
            // Under the root the parent path "/" is dropped so that paths do not start with "//".
            // For example, the root child "Objects" gets the path "/Objects".
            var browsePath = parentBrowsePath.Equals("/") ? string.Empty : parentBrowsePath;
            xmlNode.SetAttributeValue(_browsePathAttribute, $"{browsePath}/{node.BrowseName}");
            xmlNode.SetAttributeValue("IsLeaf", false);
            return xmlNode;
        }

        /// <summary>
        /// Lookup for the node specified by the browsepath in the browsetree
        /// </summary>
        /// <param name="browsePath">browsepath to searched in the browse tree</param>
        /// <returns></returns>
        private XElement LookupForNodeInBrowseTree(string browsePath)
        {

            // The lookup is a linear scan of every element in the tree, and the first element
            // whose path matches wins.
            return _browseTree.DescendantsAndSelf().FirstOrDefault(x =>
            {
                return GetBrowsePath(x) == browsePath;
            });
        }

        /// <summary>
        /// Gets the browse path of a browse tree element
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        private string GetBrowsePath(XElement xmlNode)
        {
            return xmlNode.Attribute(_browsePathAttribute).Value;
        }

        /// <summary>
        /// Gets the display name of a browse tree element
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        private string GetDisplayName(XElement xmlNode)
        {
            return xmlNode.Attribute(_displayNameAttribute).Value;
        }

        /// <summary>
        /// Gets the node id of a browse tree element
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        private string GetNodeId(XElement xmlNode)
        {
            return xmlNode.Attribute(_nodeIdAttribute).Value;
        }

        internal PartialErrorResult AddNodesToMonitor(List<OpcMonitoredItem> newItems)
        {
            if (_stateMachine.State != ClientWorkerState.Connected)
            {
                PartialErrorResult currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.UnableToConnect, new[] { _myInfo.Url, string.Empty }));
                currentError.AddFailed(newItems.Select(x => x.NodeId).ToList());
                return currentError;
            }

            return AddNodesToMonitorInternal(newItems);
        }

        /// <summary>
        /// Adds the nodes to monitor.
        /// </summary>
        /// <param name="requestedOpcNodes">The requested OPC nodes.</param>
        private PartialErrorResult AddNodesToMonitorInternal(List<OpcMonitoredItem> requestedOpcNodes)
        {
            PartialErrorResult currentError = null;
            Dictionary<MonitoredItem, string> nodesToMonitor = new Dictionary<MonitoredItem, string>();

            try
            {
                if (_subscription == null)
                {
                    // A MonitoringInterval of zero or below falls back to
                    // DefaultPublishIntervalInMs, so 0 gives 10000 ms.
                    _subscription = new Subscription(_session.DefaultSubscription) { PublishingInterval = _myInfo.MonitoringInterval > 0 ? _myInfo.MonitoringInterval : DefaultPublishIntervalInMs };
                    _session.AddSubscription(_subscription);
                    // The subscription must be added to the session and created on the server
                    // before the notification callback is hooked and items are added.
                    _subscription.Create();

                    _subscription.FastDataChangeCallback += OnBatchedNotification;
                }

                foreach (OpcMonitoredItem item in requestedOpcNodes)
                {
                    NodeId nodeId = GetExpandedNodeId(item.NodeId);
                    // Currently all nodes are being added as "the value" to monitor. 
                    // AttributeId = 13 represents value
                    MonitoredItem monitoredItem = new MonitoredItem(_subscription.DefaultItem) { StartNodeId = nodeId, AttributeId = Attributes.Value, SamplingInterval = item.SamplingInterval, QueueSize = item.QueueSize };

                    // An item built from DefaultItem with an EventFilter is switched to the
                    // EventNotifier attribute with a queue size of 0.
                    if (monitoredItem.Filter is EventFilter)
                    {
                        monitoredItem.AttributeId = Attributes.EventNotifier;
                        monitoredItem.QueueSize = 0;
                    }

                    nodesToMonitor.Add(monitoredItem, item.NodeId);
                }

                _subscription.AddItems(nodesToMonitor.Keys);
                _subscription.ApplyChanges();
            }
            catch (ServiceResultException e)
            {
                HandleExceptions(e);
                currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.OpcServerError,
                    new[] { e.Message }));
            }

            // If an exception was thrown before _subscription was assigned, this dereference
            // fails.
            IEnumerable<MonitoredItem> monitoredItems = _subscription.MonitoredItems;
            foreach (var nodeToMonitor in nodesToMonitor)
            {
                MonitoredItem item = nodeToMonitor.Key;
                string opcNodeId = nodeToMonitor.Value;
                // An item counts as failed if it is absent from the subscription or its status has
                // an error. The first failure decides the error code, and every failed node id is
                // listed.
                if (!monitoredItems.Contains(item) || item.Status.Error != null)
                {
                    if (currentError == null)
                    {
                        if (item.Status.Error != null)
                        {
                            currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.OpcServerError,
                                new[] { item.Status.Error.ToString() }));

                        }
                        else
                        {
                            // Unknown error
                            currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.InternalError,
                                new[] { "Adding monitored item" }));

                        }
                    }
                    currentError.AddFailed(opcNodeId);
                }
                else
                {

                    // ClientHandle is the key that OnBatchedNotification uses to map incoming
                    // values back to the node id string. The notification thread reads the mapping,
                    // so it is changed under its lock.
                    lock (_clientHandleToNodeIdMapping)
                    {
                        _clientHandleToNodeIdMapping.Add(item.ClientHandle, opcNodeId);
                    }
                    _myInfo.NumberOfMonitoredItems++;
                }

            }

            return currentError;
        }

        /// <summary>
        /// Removes the nodes to monitor.
        /// </summary>
        /// <param name="requestedOpcIdsToRemove">The requested OPC node ids to remove.</param>
        internal PartialErrorResult RemoveNodesToMonitor(List<string> requestedOpcIdsToRemove)
        {
            PartialErrorResult currentError = null;
            if (_stateMachine.State != ClientWorkerState.Connected)
            {
                currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.UnableToConnect, new[] { _myInfo.Url, string.Empty }));
                currentError.AddFailed(requestedOpcIdsToRemove);
                return currentError;
            }

            Dictionary<MonitoredItem, string> itemsToRemove = new Dictionary<MonitoredItem, string>();

            try
            {
                foreach (string opcNodeId in requestedOpcIdsToRemove)
                {
                    NodeId expandedId = GetExpandedNodeId(opcNodeId);
                    // Items are matched by comparing the start node id with the parsed
                    // id. Ids that are not being monitored, or any id while there is no
                    // subscription yet, are silently skipped and are not reported as failed.
                    MonitoredItem item = _subscription?.MonitoredItems.FirstOrDefault(x => x.StartNodeId == expandedId);
                    if (item != null)
                    {
                        itemsToRemove.Add(item, opcNodeId);
                    }
                }

                if (itemsToRemove.Count > 0)
                {
                    _subscription.RemoveItems(itemsToRemove.Keys);
                    _subscription.ApplyChanges();
                }
            }
            catch (ServiceResultException exception)
            {
                HandleExceptions(exception);
                currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.OpcServerError,
                       new[] { exception.Message }));
            }
            
            // The null-conditional leaves monitoredItems null when there is no subscription, in
            // which case there are no items to remove.
            var monitoredItems = _subscription?.MonitoredItems;
            foreach (var nodeToRemove in itemsToRemove)
            {
                MonitoredItem item = nodeToRemove.Key;
                string opcNodeId = nodeToRemove.Value;
                // An item still present after ApplyChanges means the removal did not take effect.
                // Only items that are really gone decrement the counter.
                if (monitoredItems.Contains(item))
                {

                    if (currentError == null)
                    {
                        // Unknown error
                        currentError = new PartialErrorResult(new Error(OpcClientErrorCodes.InternalError,
                            new[] { "Removing monitored item" }));

                    }

                    currentError.AddFailed(opcNodeId);
                }
                else
                {
                    _myInfo.NumberOfMonitoredItems--;
                }
            }

            return currentError;
        }

        /// <summary>
        /// Changes the monitoring interval of the subscription.
        /// </summary>
        /// <param name="monitoringInterval">The monitoring interval.</param>
        internal Error ChangeSubscriptionInterval(int monitoringInterval)
        {
            if (_stateMachine.State != ClientWorkerState.Connected)
            {
                return new Error(OpcClientErrorCodes.UnableToConnect, new[] { _myInfo.Url, string.Empty });
            }

            try
            {
                if (_subscription != null)
                {
                    _subscription.PublishingInterval = monitoringInterval;
                    _subscription.Modify();
                }

                _myInfo.MonitoringInterval = monitoringInterval;

                return null;
            }
            catch (ServiceResultException e)
            {
                HandleExceptions(e);
                return new Error(OpcClientErrorCodes.OpcServerError,
                    new[] { e.Message });
            }
        }

        /// <summary>
        /// Read a specific node value and push it to the updates message bus
        /// </summary>
        /// <param name="opcNodeId">The node to read</param>
        internal Error ReadNodeValue(string opcNodeId)
        {
            Error err = null;

            NodeId nodeId = GetExpandedNodeId(opcNodeId);

            DataValue dataValue = null;
            try
            {
                dataValue = _session.ReadValue(nodeId);
            }
            catch (ServiceResultException exception)
            {
                HandleExceptions(exception);
                err = new Error(OpcClientErrorCodes.OpcServerError,
                    new[] { exception.Message });
            }

            // This runs even when the read threw, in which case dataValue is null and an empty
            // value list is published for opcNodeId. The error is still returned to the caller.
            UpdateValues(opcNodeId, new List<DataValue> { dataValue });

            return err;
        }
        public Error Write(List<OpcMonitoredItemUpdates> nodeUpdates)
        {
            List<WriteValue> writeValues = nodeUpdates.SelectMany(x => GetWriteValues(x)).ToList();
            return WriteNodeValue(writeValues);

        }
        private List<WriteValue> GetWriteValues(OpcMonitoredItemUpdates nodeUpdates)
        {
            NodeId nodeId = GetExpandedNodeId(nodeUpdates.OpcNodeId);
            return nodeUpdates.Updates.Select(x => new WriteValue
            {
                NodeId = nodeId,
                AttributeId = Attributes.Value,
                Value = new DataValue(x)
            }).ToList();

        }
        private Error WriteNodeValue(List<WriteValue> writeValues)
        {
            Error err = null;

            try
            {
                WriteValueCollection valueCollection = new WriteValueCollection(writeValues);
                _session.Write(null, valueCollection, out StatusCodeCollection results, out DiagnosticInfoCollection diag);
                // results are indexed in the same order as writeValues. Only the last failing
                // write's error is returned, although every failure is logged.
                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    if (StatusCode.IsNotGood(result))
                    {
                        var writeValue = writeValues[i];
                        string message = $"Write for node-id \"{writeValue.NodeId}\" on OPC UA server \"{_myInfo.Url}\" returned \"{result.ToString()}\".";
                        LogMessage(message);
                        err = new Error(OpcClientErrorCodes.OpcServerError, message);
                    }
                }

            }
            catch (ServiceResultException exception)
            {
                HandleExceptions(exception);
                err = new Error(OpcClientErrorCodes.OpcServerError, exception.Message);
            }

            return err;
        }

        /// <summary>
        /// Gets the expanded node id.
        /// </summary>
        /// <param name="opcNodeId">The OPC node id.</param>
        internal NodeId GetExpandedNodeId(string opcNodeId)
        {
            return ExpandedNodeId.Parse(opcNodeId, this._session.NamespaceUris);
        }

        /// <summary>
        /// Event call back for the subscription.
        /// </summary>
        /// <param name="subscription">The OPC subscription for this callback.</param>
        /// <param name="notification">Notification information.</param>
        /// <param name="stringTable">String table.</param>
        private void OnBatchedNotification(Subscription subscription, DataChangeNotification notification, IList<string> stringTable)
        {
            // Values are grouped by client handle so that one publish carries each node's whole
            // batch of changes in arrival order, rather than one publish per value. A handle with
            // no entry in the node id mapping yet, such as one whose item is still being added, is
            // skipped.
            foreach (var group in notification.MonitoredItems.GroupBy(x => x.ClientHandle, x => x.Value, (key, x) => new { ClientHandle = key, Values = x.ToList() }))
            {
                string opcNodeId;
                lock (_clientHandleToNodeIdMapping)
                {
                    if (!_clientHandleToNodeIdMapping.TryGetValue(group.ClientHandle, out opcNodeId))
                    {
                        continue;
                    }
                }

                UpdateValues(opcNodeId, group.Values);
            }
        }

        /// <summary>
        /// Update tag values on the message bus
        /// </summary>
        /// <param name="opcNodeId">the node id to assign values</param> 
        /// <param name="values">values read from the updated node</param> 
        private void UpdateValues(string opcNodeId, IEnumerable<DataValue> values)
        {
            IEnumerable<TimestampedValue> timestampedValues = values
                .Where(x => x != null && x.Value != null)
                .Select(x => new TimestampedValue
                {
                    Timestamp = x.SourceTimestamp,
                    Value = new TypedValue
                    {
                        Value = x.Value.ToString()
                    }
                });

            // ToList forces the filtered sequence once, so the publisher receives a fixed list.
            // Null data values and values whose Value is null are dropped, so a failed read
            // publishes an empty list for the node id.
            _tagPublisher?.Invoke(this, opcNodeId, timestampedValues.ToList());
        }

        /// <summary>
        /// Read attributes of a specific node
        /// </summary>
        /// <param name="opcNodeId">OPC node id.</param>
        /// <param name="attributes">Output parameter, dictionary containing nodeid and value</param>
        /// <returns></returns>
        public Error ReadAttributes(string opcNodeId, out Dictionary<string, string> attributes)
        {
            attributes = null;
            if (_stateMachine.State != ClientWorkerState.Connected)
            {
                return new Error(OpcClientErrorCodes.UnableToConnect, new[] { _myInfo.Url, string.Empty });
            }

            var nodeId = GetExpandedNodeId(opcNodeId);

            // A parse that yields a null node id is reported as not found before any read is made.
            if (NodeId.IsNull(nodeId))
            {
                return new Error(OpcClientErrorCodes.OpcServerError, new[]
                {
                    "No node with browsepath '" + opcNodeId + "' found."
                });
            }
            try
            {
                ReadValueIdCollection nodesToRead = new ReadValueIdCollection();

                // All attribute ids are read in one request. The results are indexed in the same
                // order as nodesToRead.
                foreach (uint ii in Attributes.GetIdentifiers())
                {
                    ReadValueId itemToRead = new ReadValueId();
                    itemToRead.NodeId = nodeId;
                    itemToRead.AttributeId = ii;

                    nodesToRead.Add(itemToRead);
                }

                _session.Read(
                    null,
                    0,
                    TimestampsToReturn.Neither,
                    nodesToRead,
                    out DataValueCollection results,
                    out DiagnosticInfoCollection diagnosticInfos);

                ClientBase.ValidateResponse(results, nodesToRead);
                ClientBase.ValidateDiagnosticInfos(diagnosticInfos, nodesToRead);
                var readAttributes = new Dictionary<string, string>();
                for (int ii = 0; ii < results.Count; ii++)
                {
                    // Attributes the node does not allow to be read are omitted. Other bad
                    // statuses still produce an entry with an empty value.
                    if (StatusCode.IsBad(results[ii].StatusCode))
                    {
                        if (results[ii].StatusCode == StatusCodes.BadNotReadable)
                        {
                            continue;
                        }
                    }

                    uint attributeId = nodesToRead[ii].AttributeId;
                    string name = Attributes.GetBrowseName(attributeId);
                    string value = string.Empty;
                    string arrayPostfix = string.Empty;

                    // Array-valued attributes get the "[]" suffix, including when their value
                    // could not be read.
                    if (Attributes.GetValueRank(attributeId) >= ValueRanks.OneOrMoreDimensions)
                    {
                        arrayPostfix += "[]";
                    }

                    if (!StatusCode.IsBad(results[ii].StatusCode))
                    {
                        value = ClientWorkerUtils.GetAttributeDisplayText(_session, attributeId, results[ii].WrappedValue);
                    }
                    readAttributes.Add(name, value + arrayPostfix);
                }
                attributes = readAttributes;
            }
            catch (ServiceResultException exception)
            {
                HandleExceptions(exception);
                return new Error(OpcClientErrorCodes.OpcServerError,
                    new[] { exception.Message });
            }
            return null;
        }

        /// <summary>
        /// Stops the client worker, closes the session and updates the client worker state.
        /// </summary>
        public bool Stop()
        {
            // Dispose closes the session and the reconnect handler. The state is set to Stopped
            // afterwards, and the return value is the state machine's result.
            Dispose();
            return _stateMachine.UpdateStateMachine(ClientWorkerState.Stopped);
        }

        /// <summary>
        /// Releases all unmanaged and managed hold resources
        /// </summary>
        public void Dispose()
        {
            // Need to close OPC connection if its open. Dispose should catch if its already closed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all hold resources.
        /// </summary>
        /// <param name="disposing">A boolean value indicates whether Dispose(Boolean) was called from Dispose method.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_session != null)
            {
                // The session is closed but not set to null, so repeated Stop or Dispose calls
                // close it again.
                _session.Close();
            }
            if (_reconnectHandler != null)
            {
                _reconnectHandler.Dispose();
            }
        }
    }
}
