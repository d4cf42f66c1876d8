/*
 * Runs a managed service that connects to OPC UA servers through one ClientWorker per session and
 * moves node values to and from a tag store over a message bus. Configuration loads settings,
 * opens the database, builds the OPC UA application and checks its certificates, then rebuilds
 * workers and monitored items from stored records. HTTP handlers manage sessions, server
 * certificates, node browsing, attribute reads and monitored items, keeping each worker, the
 * database and the in-memory _monitoredItems collection in step. Read-direction node changes reach
 * UpdateTagValueHandler and are published as tag updates, while ingested values of write-direction
 * tags are converted to OPC variants and written back through the owning worker. Batch handlers
 * gather per-item failures into one HttpError returned as PartialSuccess, or send a No Content
 * response when nothing failed.
 */
using NationalInstruments.Internal;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Skyline.OpcClient.Errors;
using NationalInstruments.Skyline.OpcClient.Http;
using NationalInstruments.Skyline.OpcClient.Model;
using Opc.Ua.Configuration;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Opc.Ua;

namespace NationalInstruments.Skyline.OpcClient
{
	/// <summary>
	/// MEF exports this class as a ManagedServiceBase; the metadata carries the service name and an
	/// option string the host can read without creating the service.
	/// </summary>
	[Export(typeof(ManagedServiceBase))]
	[ExportMetadata("ServiceName", "OpcClient")]
	[ExportMetadata("Option", "-oc")]
	public class OpcClientService : ManagedServiceBase, IOpcClientWebService
	{

		#region Variables

		public const string Name = "OpcClient";

		/// <summary>
		/// Passed to ApplicationInstance.ConfigSectionName when the OPC UA application is built.
		/// </summary>
		private const string _opcClientConfigSectionName = "NI.Skyline.Opc.Ua.Client";
		private const string _opcClientApplicationName = "NISkylineOpcUAClientService";
		private const string _opcUriScheme = "opc.tcp";
		/// <summary>
		/// Key looked up in this service's configuration section to set _maxUploadFileSize.
		/// </summary>
		private const string _opcMaxUploadFileSizeConfigName = "MaxUploadFileSize";
		/// <summary>
		/// Fallback in bytes passed to GetValue when the configuration section lacks the upload
		/// size key.
		/// </summary>
		private const int _maxUploadFileSizeDefaultValue = 65536;
		/// <summary>
		/// Compared with the size reported in an uploaded file's metadata; it stays 0 until
		/// TrySetConfiguration runs, so before that any upload with a positive size is rejected as
		/// too large.
		/// </summary>
		private long _maxUploadFileSize = 0;
		private OpcClientServiceDatabase _database = new OpcClientServiceDatabase();
		private OpcSslCertificateManager _certManager = null;
		/// <summary>
		/// Its token goes to every database call; Dispose cancels it before disposing it.
		/// </summary>
		private CancellationTokenSource _requestCancellation = null;
		/// <summary>
		/// Shared by every session worker and by the throwaway worker used for endpoint discovery;
		/// it is built with automatic acceptance of untrusted servers turned off.
		/// </summary>
		private ExtendedApplicationInstance _defaultApp = null;
		/// <summary>
		/// Holds only workers whose initialization succeeded; sessions created over HTTP are also
		/// stored in the database before being added here.
		/// </summary>
		private List<ClientWorker> _clientWorkers;
		/// <summary>
		/// In-memory copy of the stored monitored items, searched by item id, session id, node id
		/// and display name by the HTTP handlers and both message callbacks.
		/// </summary>
		private MonitoredItemModelCollection _monitoredItems = null;
		private TracePoint _clientWorkerTracePoint = null;
		/// <summary>
		/// Replaced in the constructor by the serialized form of RetentionType.DURATION and written
		/// into each created tag's retention property.
		/// </summary>
		private string _durationEnumValue = "DURATION";
		private OpcClientHttpHandler _httpHandler;
		/// <summary>
		/// Set only in Dispose.
		/// </summary>
		private bool _disposed = false;

		#endregion

		#region Constructor

		/// <summary>
		/// MEF calls this constructor and supplies the shutdown event handed to the base service.
		/// </summary>
		[ImportingConstructor]
		public OpcClientService([Import] ManualResetEvent shutdownEvent) : base(new ManagedServiceBuilder(Name), shutdownEvent)
		{
			// The handler receives this instance as its IOpcClientWebService, so incoming HTTP
			// requests land on the public handler methods below.
			_httpHandler = new OpcClientHttpHandler(MessageService, WorkSubscriber, InstanceSubscriber, this);
			_clientWorkers = new List<ClientWorker>();
			_monitoredItems = new MonitoredItemModelCollection();
			_requestCancellation = new CancellationTokenSource();
			// Computed once here so tag creation does not repeat the reflection lookup.
			_durationEnumValue = GetSerializedStringForEnum(RetentionType.DURATION);
			Initialize();
		}

		#endregion

		#region Private Functions

		/// <summary>
		/// The order matters: the trace point must exist before workers are built because each
		/// worker receives it, the database must be initialized before records are read, and
		/// _defaultApp and _certManager must be ready before any worker is constructed with them. A
		/// database initialization error stops configuration before any application or worker is
		/// created.
		/// </summary>
		protected override Error TrySetConfiguration(List<SectionKeyValues> sections)
		{
			// Name formed from the class name plus a suffix, giving worker messages their own
			// trace point.
			_clientWorkerTracePoint = TraceLogger.MakeTracePoint(String.Format("{0}_ClientWorker", nameof(OpcClientService)));

			// Both callbacks depend on _monitoredItems, which stays empty until the stored items
			// are loaded at the end of this method.
			RegisterWorkSubscriberCallback(typeof(TagNewTagsIngestedBroadcast), HandleTagValueUpdated);
			RegisterWorkSubscriberCallback(typeof(TagInfoDeletedTagsBroadcast), HandleTagsDeleted);

			Dictionary<string, string> opcSection = ConfigurationManagerService.GetSection(sections, Name);
			// Falls back to _maxUploadFileSizeDefaultValue when the key is absent from the
			// section.
			_maxUploadFileSize = ConfigurationManagerService.GetValue(opcSection, _opcMaxUploadFileSizeConfigName, _maxUploadFileSizeDefaultValue);
			Error initializeDbError = _database.Initialize(opcSection);
			if (initializeDbError != null)
			{
				return initializeDbError;
			}

			// Blocks until the application and certificates are ready; an exception inside the
			// asynchronous work surfaces from Wait as an AggregateException rather than as a
			// returned Error.
			InitializeApplication(opcSection).Wait();
			return CreateWorkersFromDatabase();
		}

		/// <summary>
		/// The HTTP handler is shut down first, then each worker is stopped, then the base shutdown
		/// runs.
		/// </summary>
		protected override void Shutdown()
		{
			_httpHandler.Shutdown();

			foreach (ClientWorker clientWorker in _clientWorkers)
			{
				clientWorker.Stop();
			}

			base.Shutdown();
		}

		/// <summary>
		/// Reads the EnumMemberAttribute on the enum member through reflection and returns its
		/// Value, or the member name when no attribute is present; for example a member DURATION
		/// without the attribute yields "DURATION". GetMember(...)[0] requires the value to be a
		/// defined member of the enum.
		/// </summary>
		private string GetSerializedStringForEnum(RetentionType retentionType)
		{
			EnumMemberAttribute customAttribute = retentionType.GetType()
				.GetMember(retentionType.ToString())[0]
				.GetCustomAttribute<EnumMemberAttribute>();
			if (customAttribute != null)
			{
				return customAttribute.Value;
			}
			return retentionType.ToString();
		}

		/// <summary>
		/// Loads the client configuration from an XML file beside the executing assembly,
		/// overwrites the product URI, and when asked hooks UntrustedCertificateEventHandler into
		/// certificate validation. In this class it is only called with false, so that hook is not
		/// attached here.
		/// </summary>
		private async Task<ExtendedApplicationInstance> CreateApplicationInstance(bool autoAcceptUntrustedServers)
		{
			ApplicationInstance appInstance = new ApplicationInstance
			{
				ApplicationName = _opcClientApplicationName,
				ApplicationType = Opc.Ua.ApplicationType.Client,
				ConfigSectionName = _opcClientConfigSectionName
			};

			// Resolved from the assembly's directory, so the file is found regardless of the
			// process working directory.
			string configurationFileLocation = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "NI.Skyline.Opc.Ua.Client.Config.xml");
			ApplicationConfiguration config = await appInstance.LoadApplicationConfiguration(configurationFileLocation, true);

			// always overwrite the product URI that is set in the config
			appInstance.ApplicationConfiguration.ProductUri = "NationalInstruments:uaclient:LabVIEW";

			if (autoAcceptUntrustedServers)
			{
				config.CertificateValidator.CertificateValidation += UntrustedCertificateEventHandler;
			}

			// The wrapper is what workers and the certificate manager receive; the underlying
			// instance is reached through its OpcUAApplicationInstance property.
			return new ExtendedApplicationInstance(appInstance);
		}

		/// <summary>
		/// Creates the shared application, applies the section settings to it, wraps its OPC UA
		/// instance in a certificate manager and validates the certificates before any worker can
		/// use them.
		/// </summary>
		private async Task InitializeApplication(Dictionary<string, string> opcSection)
		{
			_defaultApp = await CreateApplicationInstance(false);
			_defaultApp.SetSkylineConfiguration(opcSection);

			_certManager = new OpcSslCertificateManager(_defaultApp.OpcUAApplicationInstance);

			await _certManager.ValidateCertificates();
		}

		/// <summary>
		/// Only BadCertificateUntrusted errors are passed to the certificate manager, whose answer
		/// sets e.Accept; any other validation error leaves e.Accept as it was.
		/// </summary>
		private void UntrustedCertificateEventHandler(CertificateValidator validator, CertificateValidationEventArgs e)
		{
			if (e.Error.StatusCode == StatusCodes.BadCertificateUntrusted)
			{
				e.Accept = _certManager.UntrustedCertificateEventHandler(validator, e);
			}
		}

		/// <summary>
		/// Builds a worker for every stored session and starts all their initializations at once,
		/// then waits for all of them. Workers that fail are disposed and logged; the rest join
		/// _clientWorkers. Failed workers do not fail configuration: only a database read error is
		/// returned here, and otherwise the monitored items are loaded next.
		/// </summary>
		private Error CreateWorkersFromDatabase()
		{
			IEnumerable<ClientWorkerModel> clientWorkerInfos;
			Error error = _database.GetClientWorkerInfos(out clientWorkerInfos, _requestCancellation.Token);
			if (error != null)
			{
				return error;
			}

			// These two lists are filled in step, so index i of one matches index i of the other
			// in the filter loop below.
			List<Task<Error>> initializeNewWorkerTasks = new List<Task<Error>>();
			List<ClientWorker> newWorkers = new List<ClientWorker>();

			foreach (ClientWorkerModel clientWorkerInfo in clientWorkerInfos)
			{
				ClientWorker clientWorker = new ClientWorker(_defaultApp, _certManager, clientWorkerInfo, UpdateTagValueHandler, _clientWorkerTracePoint, TraceLogger);
				Task<Error> initTask = clientWorker.InitializeWorker();
				initializeNewWorkerTasks.Add(initTask);

				newWorkers.Add(clientWorker);
			}
			// Task.WaitAll waits for every task to finish and then throws if any faulted or was
			// cancelled; the exception is logged once and each task is inspected individually
			// afterwards.
			try
			{
				Task.WaitAll(initializeNewWorkerTasks.ToArray());
			}
			catch (AggregateException)
			{
				TraceLogger.Log(_clientWorkerTracePoint, "Error while creating OPC sessions from database");
			}

			//Filter successful initializations
			for (int i = 0; i < initializeNewWorkerTasks.Count; i++)
			{
				ClientWorker worker = newWorkers[i];
				Task<Error> task = initializeNewWorkerTasks[i];

				// A worker whose initialization returned an Error counts as failed just like one
				// whose task threw.
				if (IsClientWorkerInitTaskFaulted(task))
				{
					worker.Dispose();
					TraceLogger.Log(_clientWorkerTracePoint, "Error while initializing the client worker: {0}", worker.Info.Url);
					continue;
				}
				_clientWorkers.Add(worker);
			}

			return CreateMonitoredItemsFromDatabase();
		}

		/// <summary>
		/// Counts as failed both a task that finished with a non-null Error and one that faulted or
		/// was cancelled. Result is read only when the status is RanToCompletion, so a faulted task
		/// does not rethrow here. Example: completed with Result null gives false; completed with
		/// an Error gives true.
		/// </summary>
		private bool IsClientWorkerInitTaskFaulted(Task<Error> task)
		{
			if ((task.Status == TaskStatus.RanToCompletion) && (task.Result != null))
			{
				return true;
			}
			return task.IsFaulted || task.IsCanceled || (task.Exception != null);
		}

		/// <summary>
		/// Groups the stored items by session id and hands each group to its live worker in one
		/// AddNodesToMonitor call. Items whose session has no live worker, and items the worker
		/// reports as failed, are never added to _monitoredItems, so later requests cannot see
		/// them. Always returns null once the database read succeeds.
		/// </summary>
		private Error CreateMonitoredItemsFromDatabase()
		{
			IEnumerable<MonitoredItemModel> monitoredItems;
			Error error = _database.GetMonitoredItems(out monitoredItems, _requestCancellation.Token);
			if (error != null)
			{
				return error;
			}
			// Reassigned for every session group, so the filter below only looks at the result for
			// the current session.
			PartialErrorResult createMonitorsError = null;

			// Example: items with session ids A, A and B give two groups, A with two items and B
			// with one.
			var groupedItems = monitoredItems.GroupBy(x => x.SessionId, x => x, (key, x) => new { SessionId = key, Values = x.ToList() });

			foreach (var itemsForSession in groupedItems)
			{
				ClientWorker sessionWorker = _clientWorkers.FirstOrDefault(x => x.Info.Id == itemsForSession.SessionId);
				if (sessionWorker == null)
				{
					TraceLogger.Log(_clientWorkerTracePoint, "Error while creating Monitored Items from database");
					continue;
				}

				List<OpcMonitoredItem> itemsToMonitor = itemsForSession.Values.Select(x => new OpcMonitoredItem(x)).ToList();
				createMonitorsError = sessionWorker.AddNodesToMonitor(itemsToMonitor);
				if (createMonitorsError != null)
				{
					TraceLogger.Log(_clientWorkerTracePoint, "Error while creating Monitored Items from database");
				}

				foreach (MonitoredItemModel monitorItem in itemsForSession.Values)
				{
					// A null result means the whole batch was accepted; otherwise only node ids
					// missing from Failed are kept.
					if ((createMonitorsError == null) || (!createMonitorsError.Failed.Contains(monitorItem.OpcNodeId)))
					{
						_monitoredItems.Add(monitorItem);
					}
				}
			}
			return null;
		}

		#endregion

		#region IOpcClientWebService

		/// <summary>
		/// Returns the application's certificate bytes as a download attachment with a fixed file
		/// name.
		/// </summary>
		public HttpResponse HandleHttpGetClientCertificate(IHttpRequest request)
		{
			CertificateIdentifier certificate = _certManager.GetApplicationCertificate();
			return new HttpResponse(HttpStatusCode.OK, "application/x-x509-ca-cert", new Dictionary<string, string>() { { "content-disposition", "attachment;filename=NISystemlinkOpcClientCertificate.der" } }, certificate.RawData);
		}

		/// <summary>
		/// The trusted-store listing may contain null entries, which are filtered out.
		/// </summary>
		public List<SslCertificateInfoModel> HandleHttpGetServerCertificates(IHttpRequest request)
		{
			return _certManager.GetCertificateInfoFromTrustedStore().Where(x => x != null).ToList();
		}

		/// <summary>
		/// Accepts exactly one uploaded form file and saves it to the trusted store. Like the other
		/// handlers here, a hard failure sends its own error response and returns null, and a
		/// non-null return becomes the response body.
		/// </summary>
		public SslCertificateInfoModel HandleHttpUploadServerCertificate(IHttpRequest request)
		{
			Error error = null;

			if ((request.RequestDataType != RequestDataType.FormFiles) || (request.RequestDataParts.Count != 1))
			{
				error = new Error(OpcClientErrorCodes.FileUploadIsNotValidRequest);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			IHttpRequestPart firstRequestDataPart = request.RequestDataParts.First();
			string filename = firstRequestDataPart.Metadata.ClientFileName;

			// A file sent without a name is stored under a new GUID with a .der extension.
			if (String.IsNullOrEmpty(filename))
			{
				filename = String.Concat(Guid.NewGuid(), ".der");
			}

			// The size comes from the upload metadata and is checked before the data is buffered;
			// with the default limit a 70000-byte file is rejected while a 65536-byte file passes.
			if (firstRequestDataPart.Metadata.Size > _maxUploadFileSize)
			{
				error = new Error(OpcClientErrorCodes.LargeFileError);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			byte[] uploadedFileContents = firstRequestDataPart.BufferBinaryData();
			ResultTuple<SslCertificateInfoModel> result = _certManager.SaveOpcServerCertificateInTrustedCertificateStore(uploadedFileContents, filename);
			if (result.HasError)
			{
				request.SendResponse(new HttpResponse(result.Error));
				return null;
			}

			return result.Result;
		}

		/// <summary>
		/// Each file is deleted independently; failing names are listed in Failed with one inner
		/// error each, while names that succeed stay deleted.
		/// </summary>
		public PartialSuccess HandleHttpDeleteServerCertificates(IHttpRequest request, [HttpRequestData] List<string> fileNamesToDelete)
		{
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			Error error = null;
			foreach (string fileName in fileNamesToDelete)
			{
				error = _certManager.DeleteFileFromTrustedStore(fileName);
				if (error != null)
				{
					failed.Add(fileName);
					errorEntry = AddInternalError(errorEntry, error, "file", fileName);
				}
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			SendSuccessResponse(request);
			return null;
		}

		public RootEndpointResponse HandleGetVersionInfo(IHttpRequest request)
		{
			return new RootEndpointResponse()
			{
				V1 = new V1Operations(request.Data.Privileges),
				Version = NIAssemblyInfo.FileVersion
			};
		}

		/// <summary>
		/// Only the literal "v1" is recognized; any other version string gets a NotFound error
		/// response.
		/// </summary>
		public V1Operations RootEndpointWithVersion(IHttpRequest request, string version)
		{
			if (version == "v1")
			{
				return new V1Operations(request.Data.Privileges);
			}

			request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
			return null;
		}

		/// <summary>
		/// Discovers endpoints without creating a session, using a temporary worker that has no
		/// value handler or tracing and is disposed when the using block ends.
		/// </summary>
		public List<SessionEndpointModel> HandleHttpGetEndpoints(IHttpRequest request, string uri)
		{
			Error error = ValidateUrl(uri);
			if (error != null)
			{
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			ClientWorkerModel clientWorkerInfo = new ClientWorkerModel()
			{
				Url = uri
			};

			using (ClientWorker tempClientWorker = new ClientWorker(_defaultApp, _certManager, clientWorkerInfo, null, null, null))
			{
				ResultTuple<IEnumerable<SessionEndpointModel>> discoveryResult = tempClientWorker.DiscoverEndpoints();

				if (discoveryResult.HasError)
				{
					request.SendResponse(new HttpResponse(discoveryResult.Error));
					return null;
				}

				return discoveryResult.Result.ToList();
			}
		}

		/// <summary>
		/// Builds the session model from the request, rejects a URL or name already used by a live
		/// worker, initializes the worker synchronously and stores it in the database. The worker
		/// joins _clientWorkers only after both succeed; on either failure it is disposed and the
		/// error is sent.
		/// </summary>
		public SessionResponse HandleHttpCreateSessionRequest(IHttpRequest request, [HttpRequestData] NewSessionRequest newSessionRequest)
		{
			Error error = null;
			ResultTuple<ClientWorkerModel> toClientResult = ToClientWorkerModel(newSessionRequest);
			if (toClientResult.HasError)
			{
				error = toClientResult.Error;
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			ClientWorkerModel clientWorkerInfo = toClientResult.Result;

			// String.Equals here is an exact ordinal comparison, so URLs differing only in case
			// count as different sessions.
			if (_clientWorkers.Any(x => x.Info.Url.Equals(clientWorkerInfo.Url)))
			{
				error = new Error(OpcClientErrorCodes.OpcSessionAlreadyExists, string.Format("URL = {0}", clientWorkerInfo.Url));
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			if (_clientWorkers.Any(x => x.Info.Name.Equals(clientWorkerInfo.Name)))
			{
				error = new Error(OpcClientErrorCodes.OpcSessionAlreadyExists, string.Format("Name = {0}", clientWorkerInfo.Name));
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			ClientWorker newClientWorker = new ClientWorker(_defaultApp, _certManager, clientWorkerInfo, UpdateTagValueHandler, _clientWorkerTracePoint, TraceLogger);
			Task<Error> initTask = newClientWorker.InitializeWorker();
			try
			{
				// When the task faults, Wait throws and error stays null, so the fallback below
				// supplies a generic server error.
				initTask.Wait();
				error = initTask.Result;
			}
			catch (AggregateException)
			{
				TraceLogger.Log(_clientWorkerTracePoint, "Error occured while creating a session.");
			}
			// Also catches a task that completed normally but returned an Error, which the Result
			// assignment above already copied into error.
			if (IsClientWorkerInitTaskFaulted(initTask))
			{
				newClientWorker.Dispose();
				if (error == null)
				{
					error = new Error(OpcClientErrorCodes.OpcServerError, "Unknown error");
				}
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			//Add to database
			Error updateDbError = _database.AddClientWorker(newClientWorker.Info, _requestCancellation.Token);
			if (updateDbError != null)
			{
				newClientWorker.Dispose();
				request.SendResponse(new HttpResponse(updateDbError));
				return null;
			}
			_clientWorkers.Add(newClientWorker);

			return newClientWorker.Info.ToSessionResponse();
		}

		/// <summary>
		/// For each id, removes the session's monitored items (and their tags when RemoveTags is
		/// set), deletes the session record, stops the worker, drops it from the list and removes
		/// its server certificate. A failure at any step skips the rest for that id and moves to
		/// the next.
		/// </summary>
		public PartialSuccess HandleHttpDeleteSessionsRequest(IHttpRequest request, [HttpRequestData] List<SessionIds> sessionIds)
		{
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			foreach (SessionIds sessionToDelete in sessionIds)
			{
				ClientWorker sessionToRemove = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(sessionToDelete.SessionId));
				if (sessionToRemove == null)
				{
					failed.Add(sessionToDelete.SessionId);
					Error sessionNotFoundError = new Error(OpcClientErrorCodes.OpcSessionNotFound, sessionToDelete.SessionId);
					errorEntry = AddInternalError(errorEntry, sessionNotFoundError, "session", sessionToDelete.SessionId);
					continue;
				}

				// Items removed before a database error stay removed even though the session
				// itself is kept.
				Error removeMonitorsError = RemoveAllMonitoredItemsFromSession(sessionToRemove, sessionToDelete.RemoveTags);
				if (removeMonitorsError != null)
				{
					failed.Add(sessionToDelete.SessionId);
					errorEntry = AddInternalError(errorEntry, removeMonitorsError, "session", sessionToDelete.SessionId);
					continue;
				}

				//Remove from database
				Error updateDbError = _database.RemoveClientWorker(sessionToRemove.Info, _requestCancellation.Token);
				if (updateDbError != null)
				{
					failed.Add(sessionToDelete.SessionId);
					errorEntry = AddInternalError(errorEntry, updateDbError, "session", sessionToDelete.SessionId);
					continue;
				}

				// Stop is used here rather than Dispose before the worker leaves the list.
				sessionToRemove.Stop();
				_clientWorkers.Remove(sessionToRemove);
				_certManager.RemoveOpcServerCertificate(sessionToRemove.Info.CertificateInfo);
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			SendSuccessResponse(request);
			return null;
		}

		/// <summary>
		/// For each entry, validates the interval, finds the session, checks the new name against
		/// every other session, changes the live subscription interval, then stores the new name.
		/// Entries are handled independently, so some can succeed while others are reported in
		/// Failed.
		/// </summary>
		public PartialSuccess HandleHttpUpdateSessionsRequest(IHttpRequest request, [HttpRequestData] List<UpdateSessionRequest> updateSessionsData)
		{
			Error error = null;
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			foreach (UpdateSessionRequest updateSessionData in updateSessionsData)
			{
				// The floor is 1000 ms: 999 is rejected, 1000 is accepted. The same floor applies
				// when a session is created.
				if (updateSessionData.MonitoringInterval < 1000)
				{
					failed.Add(updateSessionData.SessionId);
					error = new Error(OpcClientErrorCodes.NotSupported, "a monitoring interval of less than 1000 ms");
					errorEntry = AddInternalError(errorEntry, error, "session", updateSessionData.SessionId);
					continue;
				}

				ClientWorker sessionToUpdate = _clientWorkers.FirstOrDefault(x => x.Info.Id == updateSessionData.SessionId);
				if (sessionToUpdate == null)
				{
					failed.Add(updateSessionData.SessionId);
					error = new Error(OpcClientErrorCodes.OpcSessionNotFound, updateSessionData.SessionId);
					errorEntry = AddInternalError(errorEntry, error, "session", updateSessionData.SessionId);
					continue;
				}

				// The session's own id is excluded, so keeping the current name is not a conflict.
				if (_clientWorkers.Any(x => (x.Info.Name.Equals(updateSessionData.Name)) && (x.Info.Id != updateSessionData.SessionId)))
				{
					error = new Error(OpcClientErrorCodes.OpcSessionAlreadyExists, String.Format("Name = {0}", updateSessionData.Name));
					failed.Add(updateSessionData.SessionId);
					errorEntry = AddInternalError(errorEntry, error, "session", updateSessionData.SessionId);
					continue;
				}

				error = sessionToUpdate.ChangeSubscriptionInterval(updateSessionData.MonitoringInterval);
				if (error != null)
				{
					failed.Add(updateSessionData.SessionId);
					errorEntry = AddInternalError(errorEntry, error, "session", updateSessionData.SessionId);
					continue;
				}

				// The in-memory name is set before the database write, so it is already changed if
				// that write fails.
				sessionToUpdate.Info.Name = updateSessionData.Name;
				error = _database.UpdateClientWorker(sessionToUpdate.Info, _requestCancellation.Token);
				if (error != null)
				{
					failed.Add(updateSessionData.SessionId);
					errorEntry = AddInternalError(errorEntry, error, "session", updateSessionData.SessionId);
					continue;
				}
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			SendSuccessResponse(request);
			return null;
		}

		public List<SessionResponse> HandleHttpGetSessionsRequest(IHttpRequest request)
		{
			return _clientWorkers.Select(x => x.Info.ToSessionResponse()).ToList();
		}

		/// <summary>
		/// Browses from the given path on the session's worker; the resulting XML tree is converted
		/// to an OpcNode using the same depth.
		/// </summary>
		public OpcNode HandleHttpBrowseRequest(IHttpRequest request, string id, string path, bool refresh, int depth)
		{
			Error error = null;
			ClientWorker worker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (worker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			XElement result;
			error = worker.BrowseNodeRecursively(path, depth, out result, refresh);
			if (error != null)
			{
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			return OpcNode.Create(result, depth);
		}

		/// <summary>
		/// Reads a node's attributes and marks it compatible for a tag when TranslateTagType
		/// accepts it, using the same rules that decide whether a monitored item can be created.
		/// </summary>
		public ReadAttributesResponse HandleHttpReadAttributesRequest(IHttpRequest request, string id, string opcNodeId)
		{
			Error error = null;
			ClientWorker worker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (worker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			Dictionary<string, string> attributes;
			error = worker.ReadAttributes(opcNodeId, out attributes);
			if (error != null)
			{
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			var typeResult = TranslateTagType(attributes);
			bool isTagCompatible = !typeResult.HasError && (typeResult.Result != DataType.UNKNOWN);

			return new ReadAttributesResponse
			{
				Attributes = attributes,
				IsCompatibleForTag = isTagCompatible
			};
		}

		public List<MonitoredItemResponse> HandleHttpGetMonitorsRequest(IHttpRequest request, string id)
		{
			Error error = null;
			ClientWorker worker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (worker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			// Filters the in-memory items by session id; the worker lookup above only confirms
			// that the session exists.
			return _monitoredItems.Find(x => x.SessionId == id).Select(x => x.ToHttpResponse()).ToList();
		}

		/// <summary>
		/// Deletes in phases: resolve each item id to its stored node id, stop monitoring those
		/// nodes, delete tags where asked, then delete the database records. Items whose database
		/// delete fails are monitored again so the worker matches what is still stored. The
		/// caller's itemsToDelete list is changed as failed entries are dropped from it.
		/// </summary>
		public PartialSuccess HandleHttpDeleteMonitorRequest(IHttpRequest request, [HttpRequestData] List<MonitoredItemDeleteData> itemsToDelete, string id)
		{
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			Error error = null;
			ClientWorker sessionWorker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (sessionWorker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			// Iterates over a copy because entries are removed from itemsToDelete inside the loop,
			// which would break a foreach over the list itself.
			foreach (MonitoredItemDeleteData itemToDelete in new List<MonitoredItemDeleteData>(itemsToDelete))
			{
				MonitoredItemModel dbEntry = _monitoredItems.Find(x => x.Id == itemToDelete.Id).FirstOrDefault();
				if (dbEntry == null)
				{
					failed.Add(itemToDelete.Id);
					itemsToDelete.Remove(itemToDelete);
					error = new Error(OpcClientErrorCodes.MonitoredItemNotFound, itemToDelete.Id);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", itemToDelete.Id);
				}
				else
				{
					// The request carries only the item id; node id and display name come from the
					// stored entry for the later phases.
					itemToDelete.OpcNodeId = dbEntry.OpcNodeId;
					itemToDelete.DisplayName = dbEntry.DisplayName;
				}
			}

			List<string> opcNodeIds = itemsToDelete.Select(x => x.OpcNodeId).ToList();
			PartialErrorResult partialSuccess = sessionWorker.RemoveNodesToMonitor(opcNodeIds);
			if (partialSuccess != null)
			{
				foreach (MonitoredItemDeleteData itemToDelete in new List<MonitoredItemDeleteData>(itemsToDelete))
				{
					if (partialSuccess.Failed.Contains(itemToDelete.OpcNodeId))
					{
						failed.Add(itemToDelete.Id);
						itemsToDelete.Remove(itemToDelete);
						errorEntry = AddInternalError(errorEntry, partialSuccess.Error, "monitored item", itemToDelete.Id);
					}
				}
			}

			// Only items that passed both earlier phases and asked for RemoveTag have their tags
			// deleted, before their database records are removed.
			List<string> itemsToDeleteFromHistorian = itemsToDelete.Where(x => x.RemoveTag).Select(x => x.DisplayName).ToList();
			DeleteMonitoredItemFromTagHistorian(itemsToDeleteFromHistorian);

			List<MonitoredItemModel> itemsToAddBackOnMonitor = new List<MonitoredItemModel>();
			foreach (MonitoredItemDeleteData itemToDelete in itemsToDelete)
			{
				MonitoredItemModel dbEntry = _monitoredItems.Find(x => x.Id == itemToDelete.Id).FirstOrDefault();

				//remove from database
				error = _database.RemoveMonitoredItem(dbEntry, _requestCancellation.Token);
				if (error != null)
				{
					failed.Add(itemToDelete.Id);
					itemsToAddBackOnMonitor.Add(dbEntry);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", itemToDelete.Id);
					continue;
				}

				_monitoredItems.Remove(dbEntry);
			}

			// Items whose record could not be deleted were already unmonitored above, so they are
			// added back to the worker here.
			if (itemsToAddBackOnMonitor.Count > 0)
			{
				sessionWorker.AddNodesToMonitor(itemsToAddBackOnMonitor.Select(x => new OpcMonitoredItem(x)).ToList());
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			SendSuccessResponse(request);
			return null;
		}

		/// <summary>
		/// Validates every requested item, starts monitoring the accepted ones in one batch, then
		/// for each creates a tag, stores the record and reads an initial value. Items that fail
		/// after monitoring started are collected and unmonitored at the end. With no failures a
		/// Created response lists the new entries; otherwise PartialSuccess is returned. The
		/// caller's itemsToCreate list is trimmed as items fail.
		/// </summary>
		public PartialSuccess HandleHttpCreateMonitorsRequest(IHttpRequest request, [HttpRequestData] List<NewMonitoredItem> itemsToCreate, string id)
		{
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			Error error = null;
			// Keyed by node id, it records the node ids accepted so far in this request and keeps
			// their attributes for building tags, so each node's attributes are read once.
			Dictionary<string, Dictionary<string, string>> nodeIdsToAttributes = new Dictionary<string, Dictionary<string, string>>();
			ClientWorker sessionWorker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (sessionWorker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			List<MonitoredItemModel> createdMonitorEntries = new List<MonitoredItemModel>();
			foreach (NewMonitoredItem item in new List<NewMonitoredItem>(itemsToCreate))
			{
				string opcNodeId = item.OpcNodeId;
				string displayName = item.DisplayName;
				// Negative queue size or sampling interval is rejected; this also keeps the later
				// cast of the queue size to uint from seeing a negative value.
				if (item.OpcQueueSize < 0)
				{
					error = new Error(OpcClientErrorCodes.InvalidMonitoredItemParameter, "OPC Queue Size");
					failed.Add(item.OpcNodeId);
					itemsToCreate.Remove(item);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}

				if (item.OpcSamplingInterval < 0)
				{
					error = new Error(OpcClientErrorCodes.InvalidMonitoredItemParameter, "OPC Sampling Interval");
					failed.Add(item.OpcNodeId);
					itemsToCreate.Remove(item);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}

				Dictionary<string, string> monitoredItemAttributes;
				error = sessionWorker.ReadAttributes(opcNodeId, out monitoredItemAttributes);
				if (error != null)
				{
					failed.Add(item.OpcNodeId);
					itemsToCreate.Remove(item);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}

				var typeResult = TranslateTagType(monitoredItemAttributes);
				if (typeResult.HasError)
				{
					failed.Add(item.OpcNodeId);
					itemsToCreate.Remove(item);
					errorEntry = AddInternalError(errorEntry, typeResult.Error, "monitored item", item.OpcNodeId);
					continue;
				}

				// A node id already monitored, or given by an earlier item of this request, is a
				// duplicate.
				if (nodeIdsToAttributes.ContainsKey(opcNodeId) || _monitoredItems.Find(x => x.SessionId == id && x.OpcNodeId == opcNodeId).FirstOrDefault() != null)
				{
					failed.Add(item.OpcNodeId);
					itemsToCreate.Remove(item);
					error = new Error(OpcClientErrorCodes.MonitorAlreadyExists, String.Format("NodeId = {0}", opcNodeId));
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}

				if (_monitoredItems.Find(x => x.DisplayName == displayName).FirstOrDefault() != null)
				{
					failed.Add(item.OpcNodeId);
					itemsToCreate.Remove(item);
					error = new Error(OpcClientErrorCodes.MonitorAlreadyExists, String.Format("Tag path = {0}", displayName));
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}

				// Attributes are recorded once an item has passed the duplicate checks.
				nodeIdsToAttributes.Add(item.OpcNodeId, monitoredItemAttributes);
			}

			// Failed node ids from the batch are dropped from itemsToCreate, so the tag-creation
			// loop only sees monitored nodes.
			PartialErrorResult partialSuccess = sessionWorker.AddNodesToMonitor(itemsToCreate.Select(x => new OpcMonitoredItem(x)).ToList());
			if (partialSuccess != null)
			{
				foreach (NewMonitoredItem item in new List<NewMonitoredItem>(itemsToCreate))
				{
					if (partialSuccess.Failed.Contains(item.OpcNodeId))
					{
						failed.Add(item.OpcNodeId);
						itemsToCreate.Remove(item);
						errorEntry = AddInternalError(errorEntry, partialSuccess.Error, "monitored item", item.OpcNodeId);
					}
				}
			}

			List<string> itemsToDeleteIfFailed = new List<string>();
			List<string> itemsToRemoveFromMonitoringIfFailed = new List<string>();

			foreach (NewMonitoredItem item in itemsToCreate)
			{
				// Every item left in itemsToCreate passed the type check, so translating again
				// cannot return an error and the DataType key is present.
				var attributes = nodeIdsToAttributes[item.OpcNodeId];
				DataType translatedType = TranslateTagType(attributes).Result;
				string opcDatatype = attributes["DataType"];

				// The queue size cast is safe because negative values were rejected during
				// validation.
				MonitoredItemModel monitoredItem = new MonitoredItemModel()
				{
					SessionId = id,
					DataType = translatedType,
					Direction = item.Direction,
					OpcDataType = opcDatatype,
					OpcQueueSize = (uint)item.OpcQueueSize,
					OpcSamplingInterval = item.OpcSamplingInterval,
					OpcNodeId = item.OpcNodeId,
					DisplayName = item.DisplayName,
					State = MonitoredItemState.Monitoring
				};


				Tag tag = new Tag();
				tag.Path = item.DisplayName;
				tag.Type = translatedType;
				tag.CollectAggregates = true;
				// The value attribute is removed before the attribute dictionary becomes the tag's
				// properties, which also changes the entry in nodeIdsToAttributes. The added
				// properties give the tag duration-based retention with a history of 30 days.
				attributes.Remove("Value");
				tag.Properties = attributes;
				tag.Properties.Add("nitagRetention", _durationEnumValue);
				tag.Properties.Add("nitagHistoryTTLDays", "30");
				tag.Keywords = new List<string>();

				//Create tag in Tag Ingestion
				GenericResponse wsSvcResponse = PublishSynchronousMessage(new TagInfoCreateTagRoutedMessage(tag)) as GenericResponse;
				if (wsSvcResponse == null)
				{
					itemsToDeleteIfFailed.Add(item.OpcNodeId);
					failed.Add(item.OpcNodeId);
					error = new Error(MessageBus.Errors.SkylineErrorCodes.RequestTimedOut);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}
				if (wsSvcResponse.HasError)
				{
					itemsToDeleteIfFailed.Add(item.OpcNodeId);
					failed.Add(item.OpcNodeId);
					errorEntry = AddInternalError(errorEntry, wsSvcResponse.Error, "monitored item", item.OpcNodeId);
					continue;
				}


				//Add to database
				error = _database.AddMonitoredItem(monitoredItem, _requestCancellation.Token);
				// The tag already exists at this point but no record was stored, so only
				// monitoring is undone.
				if (error != null)
				{
					itemsToRemoveFromMonitoringIfFailed.Add(item.OpcNodeId);
					failed.Add(item.OpcNodeId);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
					continue;
				}
				_monitoredItems.Add(monitoredItem);
				createdMonitorEntries.Add(monitoredItem);

				//Read latest value
				error = sessionWorker.ReadNodeValue(item.OpcNodeId);
				if (error != null)
				{
					failed.Add(item.OpcNodeId);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", item.OpcNodeId);
				}
			}

			List<string> opcNodeIdsToRemove = itemsToDeleteIfFailed.Concat(itemsToRemoveFromMonitoringIfFailed).ToList();
			if (opcNodeIdsToRemove.Count > 0)
			{
				sessionWorker.RemoveNodesToMonitor(opcNodeIdsToRemove);
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			request.SendResponse(HttpResponse.Json(HttpStatusCode.Created, createdMonitorEntries.Select(x => x.ToHttpResponse())));
			return null;
		}

		/// <summary>
		/// Sets the state to Paused in memory and then stores it through the database. Both value
		/// callbacks forward only items in the Monitoring state, so a paused item stops flowing in
		/// either direction. The in-memory state changes even when the database update fails.
		/// </summary>
		public PartialSuccess HandleHttpPauseMonitorRequest(IHttpRequest request, [HttpRequestData] List<string> monitoredItemsIds, string id)
		{
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			Error error = null;
			ClientWorker sessionWorker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (sessionWorker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			foreach (string idToPause in monitoredItemsIds)
			{
				MonitoredItemModel monitoredItem = _monitoredItems.Find(x => x.Id == idToPause).FirstOrDefault();
				if (monitoredItem == null)
				{
					failed.Add(idToPause);
					error = new Error(OpcClientErrorCodes.MonitoredItemNotFound, idToPause);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", idToPause);
					continue;
				}

				monitoredItem.State = MonitoredItemState.Paused;

				error = _database.UpdateMonitoredItem(sessionWorker, monitoredItem, _requestCancellation.Token);
				if (error != null)
				{
					failed.Add(idToPause);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", idToPause);
				}
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			SendSuccessResponse(request);
			return null;
		}

		/// <summary>
		/// Mirrors the pause handler, setting the state back to Monitoring so value forwarding
		/// resumes for the listed items.
		/// </summary>
		public PartialSuccess HandleHttpResumeMonitorRequest(IHttpRequest request, [HttpRequestData] List<string> monitoredItemsIds, string id)
		{
			HttpError errorEntry = null;
			List<string> failed = new List<string>();
			Error error = null;
			ClientWorker sessionWorker = _clientWorkers.FirstOrDefault(x => x.Info.Id.Equals(id));
			if (sessionWorker == null)
			{
				error = new Error(OpcClientErrorCodes.OpcSessionNotFound, id);
				request.SendResponse(new HttpResponse(error));
				return null;
			}

			foreach (string idToResume in monitoredItemsIds)
			{
				MonitoredItemModel monitoredItem = _monitoredItems.Find(x => x.Id == idToResume).FirstOrDefault();
				if (monitoredItem == null)
				{
					failed.Add(idToResume);
					error = new Error(OpcClientErrorCodes.MonitoredItemNotFound, idToResume);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", idToResume);
					continue;
				}
				monitoredItem.State = MonitoredItemState.Monitoring;

				error = _database.UpdateMonitoredItem(sessionWorker, monitoredItem, _requestCancellation.Token);
				if (error != null)
				{
					failed.Add(idToResume);
					errorEntry = AddInternalError(errorEntry, error, "monitored item", idToResume);
				}
			}

			if (errorEntry != null)
			{
				return new PartialSuccess
				{
					Failed = failed,
					Error = errorEntry
				};
			}

			SendSuccessResponse(request);
			return null;
		}

		#endregion

		/// <summary>
		/// For each ingested tag update, finds write-direction items in the Monitoring state whose
		/// display name matches the tag path and uses the first. Its values are converted with the
		/// stored OPC data type, null variants are dropped, and the updates are grouped by worker
		/// so each worker gets one Write call per broadcast.
		/// </summary>
		private void HandleTagValueUpdated(GenericMessage message)
		{
			TagNewTagsIngestedBroadcast msg = message.ToTagNewTagsIngestedBroadcast();
			Dictionary<ClientWorker, List<OpcMonitoredItemUpdates>> workersToWrite = new Dictionary<ClientWorker, List<OpcMonitoredItemUpdates>>();
			foreach (UpdateWithAggregatesAndMetadata update in msg.Updates)
			{
				var monitorItems = _monitoredItems.Find(x =>
					(x.DisplayName == update.Tag.Path) &&
					(x.Direction == MonitoredItemDirectionEnum.Write) &&
					(x.State == MonitoredItemState.Monitoring)
				);
				// The null check guards Find's return before Any is called on it.
				if ((monitorItems == null) || !monitorItems.Any())
				{
					continue;
				}
				MonitoredItemModel monitoredItem = monitorItems[0];
				ClientWorker sessionWorker = _clientWorkers.FirstOrDefault(x => x.Info.Id == monitoredItem.SessionId);
				if (sessionWorker != null)
				{
					OpcMonitoredItemUpdates updates = new OpcMonitoredItemUpdates()
					{
						OpcNodeId = monitoredItem.OpcNodeId,
						Updates = update.Updates.Select(x => GetVariantValue(monitoredItem.OpcDataType, x.Value)).Where(x => x.Value != null).ToList()
					};
					List<OpcMonitoredItemUpdates> sessionWorkerUpdates = null;
					if (!workersToWrite.TryGetValue(sessionWorker, out sessionWorkerUpdates))
					{
						sessionWorkerUpdates = new List<OpcMonitoredItemUpdates>();
						workersToWrite[sessionWorker] = sessionWorkerUpdates;
					}
					sessionWorkerUpdates.Add(updates);
				}
			}
			foreach (KeyValuePair<ClientWorker, List<OpcMonitoredItemUpdates>> pair in workersToWrite)
			{
				pair.Key.Write(pair.Value);
			}
		}

		/// <summary>
		/// For each deleted tag path, the first matching item is set to NoTagExist, which stops
		/// both value callbacks because they require Monitoring. The worker keeps monitoring the
		/// node, and the state is not written to the database.
		/// </summary>
		private void HandleTagsDeleted(GenericMessage message)
		{
			TagInfoDeletedTagsBroadcast msg = message.ToTagInfoDeletedTagsBroadcast();
			List<String> deletedTags = msg.Tags;
			for (int i = 0; i < deletedTags.Count; i++)
			{
				MonitoredItemModel monitorItem = _monitoredItems.Find(x => x.DisplayName == deletedTags[i]).FirstOrDefault();

				if (monitorItem != null)
				{
					monitorItem.State = MonitoredItemState.NoTagExist;
				}
			}
		}
		/// <summary>
		/// Validates the space-trimmed URL and the interval, generates a new session id, requires
		/// an endpoint and encrypts its password before building the model. Any failure returns the
		/// error in the ResultTuple instead of throwing.
		/// </summary>
		private ResultTuple<ClientWorkerModel> ToClientWorkerModel(NewSessionRequest requestObject)
		{
			string serverUrl = requestObject.Url;
			serverUrl = serverUrl.Trim(new char[] { ' ' });

			Error urlValidationError = ValidateUrl(serverUrl);
			if (urlValidationError != null)
			{
				return new ResultTuple<ClientWorkerModel>(urlValidationError);
			}

			if (requestObject.MonitoringInterval < 1000)
			{
				Error error = new Error(OpcClientErrorCodes.NotSupported, "a monitoring interval of less than 1000 ms");
				return new ResultTuple<ClientWorkerModel>(error);
			}

			// A new BSON ObjectId rendered as a string becomes the session id.
			string sessionId = new MongoDB.Bson.BsonObjectId(MongoDB.Bson.ObjectId.GenerateNewId()).ToString();

			SelectedEndpointModel endpoint = requestObject.Endpoint;

			if (endpoint == null)
			{
				Error error = new Error(WebServicesErrorCodes.InvalidJsonValueForKey, "endpoint");
				return new ResultTuple<ClientWorkerModel>(error);
			}

			try
			{
				// The password is encrypted on the request's endpoint object itself, so the model
				// built below carries the encrypted form.
				endpoint.Password = CryptoUtilities.EncryptString(endpoint.Password);
			}
			catch (CryptographicException ex)
			{
				var message = String.Format("Encrypting the password: {0}", ex.Message);
				Error error = new Error(OpcClientErrorCodes.InternalError, message);
				return new ResultTuple<ClientWorkerModel>(error);
			}

			ClientWorkerModel clientWorkerInfo = new ClientWorkerModel()
			{
				Name = requestObject.Name,
				Id = sessionId,
				Url = requestObject.Url,
				NumberOfMonitoredItems = 0,
				MonitoringInterval = requestObject.MonitoringInterval,
				UseDiscoveryCertificate = requestObject.UseDiscoveryCertificate,
				// processed later, after connection to server
				CertificateInfo = null,
				Endpoint = endpoint
			};

			return new ResultTuple<ClientWorkerModel>(clientWorkerInfo);
		}

		private Error ValidateUrl(string url)
		{
			Uri validatedUrl = Utils.ParseUri(url);
			if (validatedUrl == null)
			{
				return new Error(OpcClientErrorCodes.InvalidUrlFormat, url);
			}

			if (validatedUrl.Scheme != _opcUriScheme)
			{
				string message = "Transport scheme " + validatedUrl.Scheme;
				return new Error(OpcClientErrorCodes.NotSupported, message);
			}
			return null;
		}

		/// <summary>
		/// Tries to retrieve the DataType from the monitored item attributes and translates them to a Skyline DataType.
		/// </summary>
		/// <param name="monitoredItemAttributes">Read attributes result of the monitored item.</param>
		/// <returns>If the type does not exist or cannot be translated then DataType.UNKNOWN is returned with an error otherwise the translated value is returned.</returns>
		private ResultTuple<DataType> TranslateTagType(Dictionary<string, string> monitoredItemAttributes)
		{
			string value = string.Empty;
			// A missing key makes TryGetValue set value to null, so the error message then ends
			// with an empty name; the same happens for ValueRank below.
			if (!monitoredItemAttributes.TryGetValue("NodeClass", out value) || !value.Equals("Variable"))
			{
				return new ResultTuple<DataType>(new Error(OpcClientErrorCodes.MonitoredItemNotSupported, String.Format("Nodeclass {0}", value)));
			}

			if (!monitoredItemAttributes.TryGetValue("ValueRank", out value) || !value.Equals("Scalar"))
			{
				return new ResultTuple<DataType>(new Error(OpcClientErrorCodes.MonitoredItemNotSupported, String.Format("ValueRank {0}", value)));
			}

			// Only scalar Variable nodes reach the data type mapping.
			return GetDataType(monitoredItemAttributes);
		}

		/// <summary>
		/// Maps the node's DataType attribute, compared in lower case, to a tag type. For example
		/// "Float" becomes FLOAT64, "Int16" becomes INT32, and "UInt32" and "UInt64" become INT64.
		/// An unlisted name or a missing attribute returns a MonitoredItemNotSupported error.
		/// </summary>
		private ResultTuple<DataType> GetDataType(Dictionary<string, string> opcNodeAttributes)
		{
			string value = String.Empty;
			if (opcNodeAttributes.TryGetValue("DataType", out value))
			{
				switch (value.ToLower())
				{
					case "bool":
					case "boolean":
						return new ResultTuple<DataType>(DataType.BOOLEAN);

					case "double":
					case "float":
						return new ResultTuple<DataType>(DataType.FLOAT64);

					case "int":
					case "int32":
					case "sbyte":
					case "byte":
					case "short":
					case "int16":
					case "uint16":
					case "uint":
					case "number":
						return new ResultTuple<DataType>(DataType.INT32);

					case "uint32":
					case "uint64":
						return new ResultTuple<DataType>(DataType.INT64);

					case "string":
						return new ResultTuple<DataType>(DataType.STRING);

					case "datetime":
					case "utctime":
						return new ResultTuple<DataType>(DataType.TIMESTAMP);

					default:
						return new ResultTuple<DataType>(new Error(OpcClientErrorCodes.MonitoredItemNotSupported, "DataType '" + value + "'"));
				}
			}
			return new ResultTuple<DataType>(new Error(OpcClientErrorCodes.MonitoredItemNotSupported, "No DataType"));
		}

		/// <summary>
		/// Converts a tag value into an OPC UA Variant matching the node's stored data type,
		/// compared in lower case. Unknown types, and an InvalidOperationException raised while
		/// reading the typed value, give a null Variant, which HandleTagValueUpdated drops.
		/// </summary>
		private Variant GetVariantValue(string opcDatatype, TypedValue value)
		{
			try
			{
				switch (opcDatatype.ToLower())
				{
					case "bool":
					case "boolean":
						return new Variant(value.Boolean);

					case "double":
						return new Variant(value.Double);

					case "float":
						// Values outside the float range are clamped: a double of 1e40 is written
						// as float.MaxValue and -1e40 as float.MinValue.
						double clampedValue = value.Double;
						// constrain values to be within the float range
						if (clampedValue > float.MaxValue)
						{
							clampedValue = float.MaxValue;
						}
						else if (clampedValue < float.MinValue)
						{
							clampedValue = float.MinValue;
						}
						return new Variant((float)clampedValue);

					case "int":
					case "int32":
						return new Variant(value.Int);

					// The narrower integer types are produced by casting the 32-bit value, so
					// values outside the target range do not keep their number.
					case "sbyte":
						return new Variant((sbyte)(value.Int));

					case "byte":
						return new Variant((byte)(value.Int));

					case "short":
						return new Variant((short)(value.Int));

					case "int16":
						return new Variant((short)(value.Int));

					case "uint16":
						return new Variant((ushort)(value.Int));

					case "uint":
						return new Variant((uint)(value.Int));

					case "number":
						return new Variant(value.Int);

					// The 32-bit unsigned type reads the 64-bit value and casts it down.
					case "uint32":
						return new Variant((uint)(value.UInt64));

					case "uint64":
						return new Variant(value.UInt64);

					case "string":
						return new Variant(value.String);

					case "datetime":
					case "utctime":
						return new Variant(value.DateTime);

					default:
						return new Variant(null);
				}
			}
			catch (InvalidOperationException)
			{
				return new Variant(null);
			}
		}

		/// <summary>
		/// Called by workers when monitored node values change. Only a stored item of the same
		/// session and node, in the Monitoring state and Read direction, is forwarded. Each value
		/// is stamped with the item's tag type, and the update is published only when a tag with
		/// the item's display name exists, so values for a missing tag are dropped.
		/// </summary>
		private void UpdateTagValueHandler(ClientWorker clientWorker, string opcNodeId, List<TimestampedValue> updatedValues)
		{
			string sessionId = clientWorker.Info.Id;
			MonitoredItemModel monitoredItem = _monitoredItems.Find(x => (x.SessionId == sessionId) && (x.OpcNodeId == opcNodeId)).FirstOrDefault();
			if ((monitoredItem != null) && (monitoredItem.State == MonitoredItemState.Monitoring) && (monitoredItem.Direction == MonitoredItemDirectionEnum.Read))
			{
				updatedValues.ForEach(x => { x.Value.Type = monitoredItem.DataType; });

				string tagName = monitoredItem.DisplayName;
				if (CheckIfTagExists(tagName))
				{
					List<Update> updates = new List<Update>() { new Update() { Path = tagName, Updates = updatedValues } };
					PublishRoutedMessage(new TagUpdateValuesRoutedMessage(updates), true);
				}
			}
		}

		/// <summary>
		/// Sends a synchronous tag query for the single path; a null reply counts as not found, and
		/// otherwise any returned tag means it exists.
		/// </summary>
		private bool CheckIfTagExists(string tagPath)
		{
			List<string> tagPathsToGet = new List<string>()
			{
				tagPath
			};

			GenericMessage msg = PublishSynchronousMessage(new TagInfoQueryTagsRequest(tagPathsToGet, null, null, 0, 0, true));
			if (msg == null)
			{
				return false;
			}

			TagInfoQueryTagsResponse tagInfoResponse = msg.ToTagInfoQueryTagsResponse();

			return tagInfoResponse.Tags.Count > 0;
		}

		private void DeleteMonitoredItemFromTagHistorian(List<string> tagNames)
		{
			// Routed message, published with the same flag used for tag value updates.
			PublishRoutedMessage(new TagInfoDeleteTagsRoutedMessage(tagNames), true);
		}

		/// <summary>
		/// Removes every stored item of the session from the database and from _monitoredItems,
		/// deleting each tag first when removeTags is set, and decrements the session's item count
		/// per item. It returns on the first database error, leaving that item and any later ones
		/// in place.
		/// </summary>
		private Error RemoveAllMonitoredItemsFromSession(ClientWorker session, bool removeTags)
		{
			int elementsToCheck = _monitoredItems.Count;
			Error updateDbError = null;

			for (int i = 0; i < elementsToCheck; i++)
			{
				MonitoredItemModel item = _monitoredItems[i];
				if (item.SessionId == session.Info.Id)
				{
					session.Info.NumberOfMonitoredItems--;
					if (removeTags)
					{
						DeleteMonitoredItemFromTagHistorian(new List<string>() { item.DisplayName });
					}

					//Remove from database
					updateDbError = _database.RemoveMonitoredItem(item, _requestCancellation.Token);
					if (updateDbError != null)
					{
						return updateDbError;
					}
					// Removing shifts later items left, so the index and the bound both step back.
					// Example: with items A1, B1, A2 and session A, A1 is removed and B1 is
					// checked next at index 0, then A2 at index 1 is removed and the loop ends.
					_monitoredItems.Remove(item);
					i--;
					elementsToCheck--;
				}
			}

			return null;
		}

		/// <summary>
		/// Cancels the request token first so pending database calls see cancellation, then
		/// disposes the HTTP handler and every worker. Cancel must run before the token source is
		/// disposed, which happens just before the base dispose.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			_requestCancellation.Cancel();

			_httpHandler.Dispose();

			foreach (ClientWorker clientWorker in _clientWorkers)
			{
				clientWorker.Dispose();
			}

			if (disposing && !_disposed)
			{
				_disposed = true;
			}
			_requestCancellation.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Creates the aggregate error on the first failure and adds one inner error per failing
		/// resource. Callers keep the returned value, so a null errorEntry means no failure
		/// occurred yet, which is how every batch handler decides between PartialSuccess and a
		/// success response.
		/// </summary>
		private HttpError AddInternalError(HttpError errorEntry, Error error, string resourceType, string resourceId)
		{
			errorEntry = errorEntry ?? new HttpError
			{
				Name = OpcClientErrorCodes.OneOrMoreErrorsOccurred.Name,
				Message = OpcClientErrorCodes.OneOrMoreErrorsOccurred.Message,
				InnerErrors = new List<HttpError>(),
				Args = new List<string>()
			};

			errorEntry.AddInnerError(error, resourceType, resourceId);

			return errorEntry;
		}

		private void SendSuccessResponse(IHttpRequest request)
		{
			// Sends an empty No Content response; the caller then returns null so no body is
			// serialized.
			request.SendResponse(HttpResponse.NoContent);
		}
	}
}
