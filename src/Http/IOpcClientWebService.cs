using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Net;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;

namespace NationalInstruments.Skyline.OpcClient.Http
{
     /// <summary>
     /// The HTTP interface of the OpcClient web service; OpcClientHttpHandler serves these routes.
     /// </summary>
     [GeneratedCode("ixtalix-swagger-codegen", "1.1.0")]
     [HttpRoutePrefix("/niopcclient")]
     public interface IOpcClientWebService
     {
          [HttpRoute("GET", "")]
          RootEndpointResponse HandleGetVersionInfo(IHttpRequest request);

          [HttpRoute("GET", "{version}")]
          V1Operations RootEndpointWithVersion(IHttpRequest request, string version);

          [HttpRoute("GET", "v1/certificate")]
          HttpResponse HandleHttpGetClientCertificate(IHttpRequest request);

          [HttpRoute("GET", "v1/servercertificates")]
          List<SslCertificateInfoModel> HandleHttpGetServerCertificates(IHttpRequest request);

          [HttpRoute("POST", "v1/servercertificates", SuccessStatusCode = HttpStatusCode.Created)]
          SslCertificateInfoModel HandleHttpUploadServerCertificate(IHttpRequest request);

          [HttpRoute("POST", "v1/delete-servercertificates")]
          PartialSuccess HandleHttpDeleteServerCertificates(IHttpRequest request, [HttpRequestData] List<string> fileNamesToDelete);

          [HttpRoute("GET", "v1/endpoints")]
          List<SessionEndpointModel> HandleHttpGetEndpoints(IHttpRequest request, string uri);

          [HttpRoute("POST", "v1/sessions", SuccessStatusCode = HttpStatusCode.Created)]
          SessionResponse HandleHttpCreateSessionRequest(IHttpRequest request, [HttpRequestData] NewSessionRequest newSessionRequest);

          [HttpRoute("GET", "v1/sessions")]
          List<SessionResponse> HandleHttpGetSessionsRequest(IHttpRequest request);

          [HttpRoute("POST", "v1/update-sessions")]
          PartialSuccess HandleHttpUpdateSessionsRequest(IHttpRequest request, [HttpRequestData] List<UpdateSessionRequest> updateSessionsData);

          [HttpRoute("POST", "v1/delete-sessions")]
          PartialSuccess HandleHttpDeleteSessionsRequest(IHttpRequest request, [HttpRequestData] List<SessionIds> sessionIds);

          [HttpRoute("GET", "v1/sessions/{id}/browse{*path}")]
          OpcNode HandleHttpBrowseRequest(IHttpRequest request, string id, string path, bool refresh = false, int depth = 1);

          [HttpRoute("GET", "v1/sessions/{id}/attributes/{opcNodeId}")]
          ReadAttributesResponse HandleHttpReadAttributesRequest(IHttpRequest request, string id, string opcNodeId);

          [HttpRoute("GET", "v1/sessions/{id}/monitoreditems")]
          List<MonitoredItemResponse> HandleHttpGetMonitorsRequest(IHttpRequest request, string id);

          [HttpRoute("POST", "v1/sessions/{id}/monitoreditems")]
          PartialSuccess HandleHttpCreateMonitorsRequest(IHttpRequest request, [HttpRequestData] List<NewMonitoredItem> itemsToCreate, string id);

          [HttpRoute("POST", "v1/sessions/{id}/pause-monitoreditems")]
          PartialSuccess HandleHttpPauseMonitorRequest(IHttpRequest request, [HttpRequestData] List<string> monitoredItemsIds, string id);

          [HttpRoute("POST", "v1/sessions/{id}/resume-monitoreditems")]
          PartialSuccess HandleHttpResumeMonitorRequest(IHttpRequest request, [HttpRequestData] List<string> monitoredItemsIds, string id);

          [HttpRoute("POST", "v1/sessions/{id}/delete-monitoreditems")]
          PartialSuccess HandleHttpDeleteMonitorRequest(IHttpRequest request, [HttpRequestData] List<MonitoredItemDeleteData> itemsToDelete, string id);
     }
}
