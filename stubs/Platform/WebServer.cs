// Stand-in for the platform's web server: Kestrel on the configured URL, routing each request to the
// HttpHandler routes registered on a service's MessageService and to the tag service stand-in's routes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary;

namespace NationalInstruments.Skyline.SkylineUtilities.WebServices;

/// <summary>Something that offers routes (an HttpHandler).</summary>
internal interface IRouteSource
{
    IEnumerable<Route> Routes { get; }
}

/// <summary>One route: method, path pattern and the code that answers it.</summary>
internal sealed class Route
{
    private static readonly Regex Parameter = new Regex(@"\{(\*?)(\w+)\}");
    private readonly Regex _pattern;
    private readonly int[] _ranks;

    public Route(string method, string prefix, string template, HttpStatusCode success, Func<WebRequest, Dictionary<string, string>, object> invoke)
    {
        Method = method;
        SuccessStatusCode = success;
        Invoke = invoke;
        template = (template ?? string.Empty).Trim('/');
        string full = Regex.Replace("/" + prefix + "/" + template, "/+", "/").TrimEnd('/');
        StringBuilder pattern = new StringBuilder("^");
        int at = 0;
        bool catchAll = false;
        foreach (Match m in Parameter.Matches(full))
        {
            string literal = full.Substring(at, m.Index - at);
            catchAll = m.Groups[1].Value == "*";
            pattern.Append(Regex.Escape(catchAll ? literal.TrimEnd('/') : literal))
                .Append("(?<").Append(m.Groups[2].Value).Append(catchAll ? ">(?:/.*)?)" : ">[^/]+)");
            at = m.Index + m.Length;
        }
        pattern.Append(Regex.Escape(full.Substring(at))).Append(catchAll ? "$" : "/?$");
        _pattern = new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        _ranks = template.Split('/').Select(s => s.Contains("{*") ? 2 : s.Contains('{') ? 1 : 0).ToArray();
    }

    public string Method { get; }
    public HttpStatusCode SuccessStatusCode { get; }
    public Func<WebRequest, Dictionary<string, string>, object> Invoke { get; }

    /// <summary>The percent-decoded route values when the raw path matches, else null.</summary>
    public Dictionary<string, string> Match(string rawPath)
    {
        Match m = _pattern.Match(rawPath);
        return !m.Success ? null : _pattern.GetGroupNames().Where(n => !char.IsDigit(n[0]))
            .ToDictionary(n => n, n => Uri.UnescapeDataString(m.Groups[n].Value), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Negative when this route is more specific (a literal segment where the other has a parameter).</summary>
    public int CompareTo(Route other) =>
        _ranks.Zip(other._ranks, (a, b) => a - b).FirstOrDefault(d => d != 0);
}

/// <summary>The request handed to handlers.</summary>
internal sealed class WebRequest : IHttpRequest
{
    private HttpResponse _sent;

    public HttpRequestContext Data { get; } = new HttpRequestContext();
    public RequestDataType RequestDataType { get; private set; }
    public IList<IHttpRequestPart> RequestDataParts { get; } = new List<IHttpRequestPart>();
    public string Body { get; private set; }
    public IQueryCollection Query { get; private set; }
    public HttpResponse Sent => _sent;

    public void SendResponse(HttpResponse response) => Interlocked.CompareExchange(ref _sent, response, null);

    public static async Task<WebRequest> ReadAsync(HttpContext context)
    {
        WebRequest request = new WebRequest { Query = context.Request.Query };
        string contentType = context.Request.ContentType;
        if (contentType == null || !contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
        {
            using (StreamReader body = new StreamReader(context.Request.Body, Encoding.UTF8))
            {
                request.Body = await body.ReadToEndAsync();
            }
            request.RequestDataType = request.Body.Length > 0 ? RequestDataType.Json : RequestDataType.None;
            return request;
        }
        request.RequestDataType = RequestDataType.FormFiles;
        MultipartReader reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(contentType).Boundary).Value, context.Request.Body);
        for (MultipartSection section; (section = await reader.ReadNextSectionAsync()) != null;)
        {
            ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out ContentDispositionHeaderValue disposition);
            MemoryStream data = new MemoryStream();
            await section.Body.CopyToAsync(data);
            string fileName = disposition == null ? null
                : disposition.FileNameStar.HasValue ? disposition.FileNameStar.Value
                : HeaderUtilities.RemoveQuotes(disposition.FileName).Value;
            request.RequestDataParts.Add(new RequestPart(new HttpRequestPartMetadata { ClientFileName = fileName, Size = data.Length }, data.ToArray()));
        }
        return request;
    }

    private sealed class RequestPart(HttpRequestPartMetadata metadata, byte[] data) : IHttpRequestPart
    {
        public HttpRequestPartMetadata Metadata { get; } = metadata;
        public byte[] BufferBinaryData() => data;
    }
}

/// <summary>Kestrel on one URL, serving a service's handlers and the tag service's routes.</summary>
internal sealed class WebServer
{
    private readonly MessageService _messageService;
    private readonly WebApplication _app;

    public WebServer(string url, MessageService messageService)
    {
        _messageService = messageService;
        WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.WebHost.UseKestrelCore().UseUrls(url);
        // Ctrl+C and SIGTERM belong to the host program, not to this server.
        builder.Services.AddSingleton<IHostLifetime, NoSignalLifetime>();
        _app = builder.Build();
        _app.Run(HandleAsync);
    }

    public void Start()
    {
        _app.StartAsync().GetAwaiter().GetResult();
        ConsoleTraceLogger.Write(_messageService.Name, "Web server listening on " + string.Join(", ", _app.Urls));
    }

    /// <summary>Stops listening, letting requests in progress finish for up to 5 seconds.</summary>
    public void Stop()
    {
        try
        {
            using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            _app.StopAsync(timeout.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
        }
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private async Task HandleAsync(HttpContext context)
    {
        // The raw target keeps %2F encoded, so a route value may hold a '/'.
        string path = context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? string.Empty;
        path = path.StartsWith('/') ? path.Split('?')[0] : context.Request.Path.ToUriComponent();
        Route best = null;
        Dictionary<string, string> values = null;
        bool pathMatched = false;
        foreach (Route route in TagServiceStandIn.Routes.Concat(_messageService.Handlers.SelectMany(h => h.Routes)))
        {
            Dictionary<string, string> match = route.Match(path);
            pathMatched |= match != null;
            if (match != null && string.Equals(route.Method, context.Request.Method, StringComparison.OrdinalIgnoreCase) && (best == null || route.CompareTo(best) < 0))
            {
                best = route;
                values = match;
            }
        }
        if (best == null)
        {
            await WriteAsync(context, new HttpResponse(new Error(pathMatched ? WebServicesErrorCodes.MethodNotAllowed : WebServicesErrorCodes.NotFound)));
            return;
        }
        WebRequest request;
        try
        {
            request = await WebRequest.ReadAsync(context);
        }
        catch (Exception e) when (e is IOException || e is InvalidDataException || e is FormatException)
        {
            await WriteAsync(context, new HttpResponse(new Error(WebServicesErrorCodes.InvalidJson, e.Message)));
            return;
        }
        // Handlers may block for seconds: each runs on its own thread.
        await WriteAsync(context, await Task.Factory.StartNew(() => Run(best, request, values), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
    }

    private HttpResponse Run(Route route, WebRequest request, Dictionary<string, string> values)
    {
        try
        {
            object result = route.Invoke(request, values);
            return request.Sent ?? result as HttpResponse ?? (result != null ? HttpResponse.Json(route.SuccessStatusCode, result) : HttpResponse.NoContent);
        }
        catch (Exception e)
        {
            ConsoleTraceLogger.Write(_messageService.Name, "HTTP handler failed: " + e);
            return new HttpResponse(new Error(WebServicesErrorCodes.InternalError, e.Message));
        }
    }

    private static async Task WriteAsync(HttpContext context, HttpResponse response)
    {
        context.Response.StatusCode = (int)response.StatusCode;
        if (response.ContentType != null)
        {
            context.Response.ContentType = response.ContentType;
        }
        foreach (KeyValuePair<string, string> header in response.Headers)
        {
            context.Response.Headers[header.Key] = header.Value;
        }
        if (response.Body.Length > 0 && response.StatusCode != HttpStatusCode.NoContent)
        {
            context.Response.ContentLength = response.Body.Length;
            await context.Response.Body.WriteAsync(response.Body);
        }
    }

    private sealed class NoSignalLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
