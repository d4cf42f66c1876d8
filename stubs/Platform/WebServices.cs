// Stand-in for the platform's web services library: route attributes, request and response types, HTTP
// errors, and HttpHandler<T>, which serves the routes declared on T through the stand-in web server.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using NationalInstruments.Skyline.MessageBus;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices;

/// <summary>Path prefix of every route of an interface.</summary>
[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
public sealed class HttpRoutePrefixAttribute(string prefix) : Attribute
{
    public string Prefix { get; } = prefix;
}

/// <summary>A route of a method: "v1/x/{id}"; a last "{*rest}" takes the rest of the path with its leading '/'.</summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class HttpRouteAttribute(string method, string template) : Attribute
{
    public string Method { get; } = method;
    public string Template { get; } = template;
    public HttpStatusCode SuccessStatusCode { get; set; } = HttpStatusCode.OK;
}

/// <summary>Marks the parameter that receives the JSON body.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class HttpRequestDataAttribute : Attribute
{
}

/// <summary>What the request body holds.</summary>
public enum RequestDataType
{
    None,
    Json,
    FormFiles
}

/// <summary>The caller's rights (every request holds Read and Write).</summary>
public class HttpRequestContext
{
    public ICollection<string> Privileges { get; } = new List<string> { "Read", "Write" };
}

/// <summary>A request as a handler sees it.</summary>
public interface IHttpRequest
{
    HttpRequestContext Data { get; }
    RequestDataType RequestDataType { get; }
    IList<IHttpRequestPart> RequestDataParts { get; }
    void SendResponse(HttpResponse response);
}

/// <summary>Description of one multipart part.</summary>
public class HttpRequestPartMetadata
{
    public string ClientFileName { get; set; }
    public long Size { get; set; }
}

/// <summary>One part of a multipart/form-data request.</summary>
public interface IHttpRequestPart
{
    HttpRequestPartMetadata Metadata { get; }
    byte[] BufferBinaryData();
}

/// <summary>A complete HTTP response.</summary>
public class HttpResponse
{
    private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

    public static readonly HttpResponse NoContent = new HttpResponse(HttpStatusCode.NoContent, null, null, null);

    public HttpResponse(HttpStatusCode status, string contentType, Dictionary<string, string> headers, byte[] body)
    {
        StatusCode = status;
        ContentType = contentType;
        Headers = headers ?? new Dictionary<string, string>();
        Body = body ?? new byte[0];
    }

    /// <summary>The error's HTTP status with the error as JSON.</summary>
    public HttpResponse(Error error) : this(error.Code.HttpStatusCode, "application/json", null, ToJson(new HttpError(error)))
    {
    }

    public HttpStatusCode StatusCode { get; }
    public string ContentType { get; }
    public Dictionary<string, string> Headers { get; }
    public byte[] Body { get; }

    public static HttpResponse Json(HttpStatusCode status, object value) => new HttpResponse(status, "application/json", null, ToJson(value));

    private static byte[] ToJson(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, JsonSettings));
}

/// <summary>An error as sent over HTTP.</summary>
public class HttpError
{
    public HttpError()
    {
    }

    public HttpError(Error error)
    {
        Name = error.Name;
        Message = error.Message;
        Args = error.Args.ToList();
        InnerErrors = new List<HttpError>();
    }

    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("message")] public string Message { get; set; }
    [JsonProperty("args")] public List<string> Args { get; set; }
    [JsonProperty("resourceType", NullValueHandling = NullValueHandling.Ignore)] public string ResourceType { get; set; }
    [JsonProperty("resourceId", NullValueHandling = NullValueHandling.Ignore)] public string ResourceId { get; set; }
    [JsonProperty("innerErrors")] public List<HttpError> InnerErrors { get; set; }

    public void AddInnerError(Error error, string resourceType, string resourceId)
    {
        InnerErrors = InnerErrors ?? new List<HttpError>();
        InnerErrors.Add(new HttpError(error) { ResourceType = resourceType, ResourceId = resourceId });
    }
}

/// <summary>Errors of the web server.</summary>
public static class WebServicesErrorCodes
{
    public static readonly ErrorCode NotFound = Register("NotFound", "The requested resource was not found.", HttpStatusCode.NotFound);
    public static readonly ErrorCode MethodNotAllowed = Register("MethodNotAllowed", "The method is not allowed for the requested resource.", HttpStatusCode.MethodNotAllowed);
    public static readonly ErrorCode InvalidJson = Register("InvalidJson", "The request body is not valid: {0}", HttpStatusCode.BadRequest);
    public static readonly ErrorCode InvalidJsonValueForKey = Register("InvalidJsonValueForKey", "The value for key '{0}' is missing or invalid.", HttpStatusCode.BadRequest);
    public static readonly ErrorCode InvalidParameterValue = Register("InvalidParameterValue", "The value '{0}' is not valid for parameter '{1}'.", HttpStatusCode.BadRequest);
    public static readonly ErrorCode InternalError = Register("InternalError", "An internal error occurred: {0}", HttpStatusCode.InternalServerError);

    private static ErrorCode Register(string name, string message, HttpStatusCode status) => ErrorCode.Register("WebServices", name, message, status);
}

/// <summary>Serves the routes declared on T (a prefix on T, routes on its methods) by calling the target.</summary>
public class HttpHandler<T> : IRouteSource, IDisposable
{
    private readonly MessageService _messageService;
    private readonly List<Route> _routes = new List<Route>();
    private readonly T _target;

    public HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, T target)
    {
        _messageService = messageService;
        _target = target;
        string prefix = typeof(T).GetCustomAttribute<HttpRoutePrefixAttribute>()?.Prefix;
        foreach (MethodInfo method in typeof(T).GetMethods().Concat(typeof(T).GetInterfaces().SelectMany(i => i.GetMethods())))
        {
            foreach (HttpRouteAttribute route in method.GetCustomAttributes<HttpRouteAttribute>())
            {
                _routes.Add(new Route(route.Method, prefix, route.Template, route.SuccessStatusCode, (request, values) => Invoke(method, request, values)));
            }
        }
        messageService.RegisterHandler(this);
    }

    IEnumerable<Route> IRouteSource.Routes => _routes;

    public void Shutdown() => _messageService.UnregisterHandler(this);

    public void Dispose() => Shutdown();

    /// <summary>Binds the parameters (request, JSON body, route or query values) and calls the method.</summary>
    private object Invoke(MethodInfo method, WebRequest request, Dictionary<string, string> values)
    {
        ParameterInfo[] parameters = method.GetParameters();
        object[] args = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            ParameterInfo p = parameters[i];
            Type type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
            if (p.ParameterType == typeof(IHttpRequest))
            {
                args[i] = request;
            }
            else if (p.IsDefined(typeof(HttpRequestDataAttribute)))
            {
                try
                {
                    args[i] = string.IsNullOrWhiteSpace(request.Body)
                        ? throw new JsonReaderException("the request body is empty.")
                        : JsonConvert.DeserializeObject(request.Body, p.ParameterType);
                }
                catch (JsonException e)
                {
                    return new HttpResponse(new Error(WebServicesErrorCodes.InvalidJson, e.Message));
                }
            }
            else
            {
                if (!values.TryGetValue(p.Name, out string text))
                {
                    text = request.Query.TryGetValue(p.Name, out var query) && query.Count > 0 ? query[0] : null;
                }
                if (text == null || (text.Length == 0 && type != typeof(string)))
                {
                    args[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
                    continue;
                }
                try
                {
                    args[i] = type == typeof(string) ? text : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                }
                catch (Exception)
                {
                    return new HttpResponse(new Error(WebServicesErrorCodes.InvalidParameterValue, text, p.Name));
                }
            }
        }
        try
        {
            return method.Invoke(_target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
    }
}
