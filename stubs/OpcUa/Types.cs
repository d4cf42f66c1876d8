// Stand-in for the OPC UA .NET stack (namespace Opc.Ua): the ids, values, status codes and small data
// types that the service calls, written from its callers. The network side is in Bridge.cs and bridge.js.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Opc.Ua;

/// <summary>Numeric status codes (the standard values) and their symbolic names.</summary>
public static class StatusCodes
{
    /// <summary>
    /// This stub defines only a subset of the standard status codes; the OPC UA .NET stack's
    /// StatusCodes defines them all.
    /// </summary>
    public const uint Good = 0, BadUnexpectedError = 0x80010000, BadInternalError = 0x80020000, BadCommunicationError = 0x80050000;
    public const uint BadTimeout = 0x800A0000, BadServerNotConnected = 0x800D0000, BadCertificateInvalid = 0x80120000;
    public const uint BadSecurityChecksFailed = 0x80130000, BadCertificateTimeInvalid = 0x80140000, BadCertificateUntrusted = 0x801A0000;
    public const uint BadUserAccessDenied = 0x801F0000, BadIdentityTokenRejected = 0x80210000, BadSessionClosed = 0x80260000;
    public const uint BadNodeIdUnknown = 0x80340000, BadAttributeIdInvalid = 0x80350000, BadNotReadable = 0x803A0000;
    public const uint BadNotWritable = 0x803B0000, BadNotSupported = 0x803D0000, BadTypeMismatch = 0x80740000;
    public const uint BadTcpEndpointUrlInvalid = 0x80830000, BadNotConnected = 0x808A0000, BadConnectionClosed = 0x80AE0000, BadInvalidState = 0x80AF0000;

    private static readonly ConcurrentDictionary<uint, string> Names = new ConcurrentDictionary<uint, string>(
        typeof(StatusCodes).GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(f => (uint)f.GetValue(null), f => f.Name));

    /// <summary>The symbolic name of a code, or its hex text.</summary>
    public static string GetBrowseName(uint code) => Names.TryGetValue(code, out string n) ? n : $"0x{code:X8}";

    internal static void Learn(uint code, string name)
    {
        if (!string.IsNullOrEmpty(name)) Names.TryAdd(code, name);
    }
}

/// <summary>A status code; its ToString is the symbolic name.</summary>
public struct StatusCode : IEquatable<StatusCode>
{
    public StatusCode(uint code) { Code = code; }
    public uint Code { get; set; }
    public static implicit operator StatusCode(uint code) => new StatusCode(code);
    public static implicit operator uint(StatusCode code) => code.Code;
    public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
    public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
    public static bool IsGood(StatusCode code) => (code.Code & 0xC0000000) == 0;
    public static bool IsBad(StatusCode code) => (code.Code & 0x80000000) != 0;
    public static bool IsNotGood(StatusCode code) => !IsGood(code);
    public bool Equals(StatusCode other) => Code == other.Code;
    public override bool Equals(object obj) => obj is StatusCode s && s.Code == Code;
    public override int GetHashCode() => Code.GetHashCode();
    public override string ToString() => StatusCodes.GetBrowseName(Code);
}

/// <summary>A status code with a text.</summary>
public class ServiceResult
{
    public ServiceResult(StatusCode code, string text = null) { StatusCode = code; Text = text; }
    public StatusCode StatusCode { get; }
    public string Text { get; }
    public static bool IsNotGood(ServiceResult r) => r != null && StatusCode.IsNotGood(r.StatusCode);
    public override string ToString() =>
        string.IsNullOrEmpty(Text) ? StatusCode.ToString() : Text.StartsWith(StatusCode.ToString(), StringComparison.Ordinal) ? Text : $"{StatusCode}: {Text}";
}

/// <summary>An OPC UA error: the status and the server's (or bridge's) text.</summary>
public class ServiceResultException : Exception
{
    public ServiceResultException(uint code, string text = null) : this(new ServiceResult(code, text)) { }
    public ServiceResultException(ServiceResult result) : base(result.ToString()) { Result = result; }
    public ServiceResult Result { get; }
    public uint StatusCode => Result.StatusCode.Code;
}

/// <summary>A node id: numeric, string, GUID or opaque identifier in a namespace.</summary>
public sealed class NodeId : IEquatable<NodeId>
{
    private static readonly Regex Pattern = new Regex(@"^(?:ns=(\d+);)?([isgb])=(.+)$", RegexOptions.Singleline);
    private readonly char _kind;
    /// <summary>
    /// The identifier is kept only as text plus a kind letter, so this stub has no Identifier or
    /// IdType property as the OPC UA .NET stack's NodeId does.
    /// </summary>
    private readonly string _id;

    public NodeId(uint value, ushort namespaceIndex = 0) : this(namespaceIndex, 'i', value.ToString(CultureInfo.InvariantCulture)) { }
    public NodeId(string value, ushort namespaceIndex) : this(namespaceIndex, 's', value) { }
    private NodeId(ushort ns, char kind, string id) { NamespaceIndex = ns; _kind = kind; _id = id; }

    public static readonly NodeId Null = new NodeId(0);
    public ushort NamespaceIndex { get; }
    /// <summary>
    /// In this stub an all-zero GUID id does not count as a null id, unlike the OPC UA .NET stack,
    /// where a NodeId holding Guid.Empty is null.
    /// </summary>
    public bool IsNullNodeId => NamespaceIndex == 0 && (_id == "0" && _kind == 'i' || _id.Length == 0);
    public static bool IsNull(NodeId id) => id is null || id.IsNullNodeId;

    /// <summary>Parses the standard text form; NodeId.Null when the text is not a node id.</summary>
    public static NodeId Parse(string text, NamespaceTable table = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return Null;
        text = text.Trim();
        if (text.StartsWith("nsu=", StringComparison.Ordinal))
        {
            int semi = text.IndexOf(';');
            int index = semi < 0 || table == null ? -1 : table.GetIndex(text.Substring(4, semi - 4));
            if (index < 0) return Null;
            text = $"ns={index};{text.Substring(semi + 1)}";
        }
        Match m = Pattern.Match(text);
        // Text that fits no node id form gives NodeId.Null in this stub, unlike the OPC UA .NET
        // stack, whose NodeId.Parse throws a ServiceResultException for it.
        if (!m.Success || !ushort.TryParse(m.Groups[1].Success ? m.Groups[1].Value : "0", out ushort ns)) return Null;
        char kind = m.Groups[2].Value[0];
        string id = m.Groups[3].Value;
        switch (kind)
        {
            case 'i': return uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out uint n) ? new NodeId(n, ns) : Null;
            case 'g': return Guid.TryParse(id, out Guid g) ? new NodeId(ns, 'g', g.ToString()) : Null;
            case 'b': try { Convert.FromBase64String(id); return new NodeId(ns, 'b', id); } catch (FormatException) { return Null; }
            default: return new NodeId(ns, 's', id);
        }
    }

    public string Format() => (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + _kind + "=" + _id;
    public override string ToString() => Format();
    public bool Equals(NodeId other) => other is not null && other.NamespaceIndex == NamespaceIndex && other._kind == _kind && other._id == _id;
    public override bool Equals(object obj) => Equals(obj as NodeId);
    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, _kind, _id);
    public static bool operator ==(NodeId a, NodeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(NodeId a, NodeId b) => !(a == b);
}

/// <summary>Parses node id text (also the nsu= form) against a namespace table.</summary>
public static class ExpandedNodeId
{
    /// <summary>
    /// Here ExpandedNodeId is a static helper whose Parse returns a plain NodeId. In the OPC UA
    /// .NET stack ExpandedNodeId is its own type, and its Parse returns that type.
    /// </summary>
    public static NodeId Parse(string text, NamespaceTable namespaceTable) => NodeId.Parse(text, namespaceTable);
}

/// <summary>The server's namespace URIs, by index.</summary>
public class NamespaceTable
{
    private readonly List<string> _uris;
    public NamespaceTable(IEnumerable<string> uris = null) { _uris = new List<string>(uris ?? new[] { "http://opcfoundation.org/UA/" }); }
    public int GetIndex(string uri) => _uris.IndexOf(uri);
}

/// <summary>A name qualified by a namespace index; text "1:Name", or "Name" in namespace 0.</summary>
public class QualifiedName
{
    public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }
    public string Name { get; }
    public ushort NamespaceIndex { get; }
    public override string ToString() => NamespaceIndex == 0 ? Name : $"{NamespaceIndex}:{Name}";
}

/// <summary>A text with its locale; its ToString is the text.</summary>
public class LocalizedText
{
    public LocalizedText(string locale, string text) { Locale = locale; Text = text; }
    public string Locale { get; }
    public string Text { get; }
    public override string ToString() => Text;
}

/// <summary>A value of one of the OPC UA built-in types, held as its CLR value.</summary>
public struct Variant
{
    public Variant(bool value) { Value = value; }
    public Variant(sbyte value) { Value = value; }
    public Variant(byte value) { Value = value; }
    public Variant(short value) { Value = value; }
    public Variant(ushort value) { Value = value; }
    public Variant(int value) { Value = value; }
    public Variant(uint value) { Value = value; }
    public Variant(long value) { Value = value; }
    public Variant(ulong value) { Value = value; }
    public Variant(float value) { Value = value; }
    public Variant(double value) { Value = value; }
    public Variant(string value) { Value = value; }
    public Variant(DateTime value) { Value = value; }
    public Variant(object value) { Value = value; }
    public object Value { get; set; }
    public override string ToString() => Value is Array a
        ? "{" + string.Join("|", a.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))) + "}"
        : Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";
}

/// <summary>A value with its status and source timestamp.</summary>
public class DataValue
{
    public DataValue() { }
    public DataValue(Variant value) { WrappedValue = value; }
    public Variant WrappedValue { get; set; }
    public object Value { get => WrappedValue.Value; set => WrappedValue = new Variant(value); }
    public StatusCode StatusCode { get; set; }
    public DateTime SourceTimestamp { get; set; }
}

public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }
public enum BrowseDirection { Forward = 0, Inverse = 1, Both = 2 }
public enum TimestampsToReturn { Source = 0, Server = 1, Both = 2, Neither = 3 }
public enum MessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }
public enum UserTokenType { Anonymous = 0, UserName = 1, Certificate = 2, IssuedToken = 3 }
public enum ApplicationType { Server = 0, Client = 1, ClientAndServer = 2, DiscoveryServer = 3 }

public static class ValueRanks
{
    public const int ScalarOrOneDimension = -3, Any = -2, Scalar = -1, OneOrMoreDimensions = 0, OneDimension = 1;
}

/// <summary>
/// Each of these classes holds a single id here, while the OPC UA .NET stack's ObjectIds and
/// ReferenceTypeIds define every standard node id.
/// </summary>
public static class ObjectIds { public static readonly NodeId RootFolder = new NodeId(84); }
public static class ReferenceTypeIds { public static readonly NodeId HierarchicalReferences = new NodeId(33); }

public static class SecurityPolicies
{
    private const string Prefix = "http://opcfoundation.org/UA/SecurityPolicy#";
    public const string None = Prefix + "None", Basic128Rsa15 = Prefix + "Basic128Rsa15", Basic256 = Prefix + "Basic256", Basic256Sha256 = Prefix + "Basic256Sha256";
}

public static class Profiles { public const string UaTcpTransport = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary"; }

/// <summary>The standard attribute ids, their names and value ranks.</summary>
public static class Attributes
{
    public const uint NodeId = 1, NodeClass = 2, BrowseName = 3, DisplayName = 4, Description = 5, WriteMask = 6, UserWriteMask = 7,
        IsAbstract = 8, Symmetric = 9, InverseName = 10, ContainsNoLoops = 11, EventNotifier = 12, Value = 13, DataType = 14,
        ValueRank = 15, ArrayDimensions = 16, AccessLevel = 17, UserAccessLevel = 18, MinimumSamplingInterval = 19, Historizing = 20,
        Executable = 21, UserExecutable = 22, DataTypeDefinition = 23, RolePermissions = 24, UserRolePermissions = 25,
        AccessRestrictions = 26, AccessLevelEx = 27;

    private static readonly Dictionary<uint, string> Names = typeof(Attributes).GetFields(BindingFlags.Public | BindingFlags.Static)
        .ToDictionary(f => (uint)f.GetValue(null), f => f.Name);

    public static uint[] GetIdentifiers() => Names.Keys.OrderBy(x => x).ToArray();
    public static string GetBrowseName(uint attributeId) => Names.TryGetValue(attributeId, out string n) ? n : string.Empty;
    public static int GetValueRank(uint attributeId) => attributeId == ArrayDimensions ? ValueRanks.OneOrMoreDimensions : ValueRanks.Scalar;
}

public static class Utils
{
    /// <summary>The URI, or null when the text is not an absolute URI.</summary>
    public static Uri ParseUri(string text) => Uri.TryCreate(text, UriKind.Absolute, out Uri uri) ? uri : null;
}

/// <summary>
/// These classes have empty bodies in this stub. In the OPC UA .NET stack they carry fields, such
/// as the request header's timestamp and handle, the view's id and version, the diagnostic's
/// symbolic id and texts, and the event filter's select and where clauses.
/// </summary>
public class RequestHeader { }
public class ViewDescription { }
public class DiagnosticInfo { }
public class MonitoringFilter { }
public class EventFilter : MonitoringFilter { }

public class ReadValueId { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } = Attributes.Value; }
public class WriteValue { public NodeId NodeId { get; set; } public uint AttributeId { get; set; } = Attributes.Value; public DataValue Value { get; set; } }
public class ReferenceDescription { public NodeId NodeId { get; set; } public QualifiedName BrowseName { get; set; } public LocalizedText DisplayName { get; set; } public NodeClass NodeClass { get; set; } }
public class MonitoredItemNotification { public uint ClientHandle { get; set; } public DataValue Value { get; set; } }
public class DataChangeNotification { public List<MonitoredItemNotification> MonitoredItems { get; } = new List<MonitoredItemNotification>(); }
public class UserTokenPolicy { public string PolicyId { get; set; } public UserTokenType TokenType { get; set; } public string SecurityPolicyUri { get; set; } }

public class EndpointDescription
{
    public string EndpointUrl { get; set; }
    public MessageSecurityMode SecurityMode { get; set; }
    public string SecurityPolicyUri { get; set; }
    public string TransportProfileUri { get; set; }
    public byte[] ServerCertificate { get; set; }
    public UserTokenPolicyCollection UserIdentityTokens { get; set; } = new UserTokenPolicyCollection();
}

public class EndpointDescriptionCollection : List<EndpointDescription> { public EndpointDescriptionCollection() { } public EndpointDescriptionCollection(IEnumerable<EndpointDescription> e) : base(e) { } }
public class UserTokenPolicyCollection : List<UserTokenPolicy> { public UserTokenPolicyCollection() { } public UserTokenPolicyCollection(IEnumerable<UserTokenPolicy> e) : base(e) { } }
public class ReferenceDescriptionCollection : List<ReferenceDescription> { public ReferenceDescriptionCollection() { } public ReferenceDescriptionCollection(IEnumerable<ReferenceDescription> e) : base(e) { } }
public class ReadValueIdCollection : List<ReadValueId> { public ReadValueIdCollection() { } public ReadValueIdCollection(IEnumerable<ReadValueId> e) : base(e) { } }
public class DataValueCollection : List<DataValue> { public DataValueCollection() { } public DataValueCollection(IEnumerable<DataValue> e) : base(e) { } }
public class DiagnosticInfoCollection : List<DiagnosticInfo> { public DiagnosticInfoCollection() { } public DiagnosticInfoCollection(IEnumerable<DiagnosticInfo> e) : base(e) { } }
public class WriteValueCollection : List<WriteValue> { public WriteValueCollection() { } public WriteValueCollection(IEnumerable<WriteValue> e) : base(e) { } }
public class StatusCodeCollection : List<StatusCode> { public StatusCodeCollection() { } public StatusCodeCollection(IEnumerable<StatusCode> e) : base(e) { } }

/// <summary>Checks of a response's list against its request's.</summary>
public static class ClientBase
{
    public static void ValidateResponse(IList response, IList request)
    {
        if (response == null || request == null || response.Count != request.Count)
            throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The response has not one result per request item.");
    }

    public static void ValidateDiagnosticInfos(DiagnosticInfoCollection response, IList request)
    {
        if (response != null && response.Count > 0 && (request == null || response.Count != request.Count))
            throw new ServiceResultException(StatusCodes.BadUnexpectedError, "The response has not one diagnostic per request item.");
    }
}

/// <summary>An anonymous identity token.</summary>
public class AnonymousIdentityToken { }

/// <summary>The identity a session is created with: anonymous, or a user name and password.</summary>
public class UserIdentity
{
    public UserIdentity(AnonymousIdentityToken token) { TokenType = UserTokenType.Anonymous; }
    public UserIdentity(string userName, string password) { TokenType = UserTokenType.UserName; UserName = userName; Password = password; }
    public UserTokenType TokenType { get; }
    public string UserName { get; }
    internal string Password { get; }
    public string PolicyId { get; set; }
}
