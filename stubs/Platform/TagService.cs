// Stand-in for the platform's tag services (tag info and tag ingestion): one in-memory tag store per
// process (its tags kept in a file when the configuration names one) that answers the service's
// messages, broadcasts ingested values and deleted tags, and offers HTTP routes to read a tag, write its
// current value and delete it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NationalInstruments.Skyline.SkylineMessageLibrary;

/// <summary>The process's tag store; it outlives the services that use it.</summary>
internal static class TagServiceStandIn
{
    private static readonly ErrorCode TagNotFound = ErrorCode.Register("Tag", "TagNotFound", "No tag with path '{0}' exists.", HttpStatusCode.NotFound);
    private static readonly Dictionary<string, (Tag Tag, TimestampedValue Current)> Tags = new Dictionary<string, (Tag, TimestampedValue)>();
    private static string _file;

    internal static readonly Route[] Routes =
    {
        new Route("GET", "/nitag", "v1/tags/{path}", HttpStatusCode.OK, (request, values) => GetTag(values["path"])),
        new Route("PUT", "/nitag", "v1/tags/{path}/value", HttpStatusCode.NoContent, (request, values) => PutValue(values["path"], request.Body)),
        new Route("DELETE", "/nitag", "v1/tags/{path}", HttpStatusCode.NoContent, (request, values) =>
            Delete(new List<string> { values["path"] }).Count > 0 ? HttpResponse.NoContent : new HttpResponse(new Error(TagNotFound, values["path"])))
    };

    /// <summary>With a file, loads the tags it holds and writes them there when a tag is created or deleted; with null, memory only.</summary>
    internal static void UseFile(string file)
    {
        lock (Tags)
        {
            _file = file;
            if (file != null && File.Exists(file))
            {
                foreach (Tag tag in JsonConvert.DeserializeObject<List<Tag>>(File.ReadAllText(file)))
                {
                    Tags.TryAdd(tag.Path, (tag, null));
                }
            }
        }
    }

    // Writes the tags (without values) to the file, if any; called under the lock.
    private static void Save()
    {
        if (_file != null)
        {
            File.WriteAllText(_file, JsonConvert.SerializeObject(Tags.Values.Select(e => e.Tag), Formatting.Indented));
        }
    }

    /// <summary>Answers a message; null when it has no reply.</summary>
    public static GenericMessage Handle(GenericMessage message)
    {
        switch (message)
        {
            case TagInfoCreateTagRoutedMessage create:
                Tag tag = new Tag
                {
                    Path = create.Tag.Path,
                    Type = create.Tag.Type,
                    CollectAggregates = create.Tag.CollectAggregates,
                    Properties = new Dictionary<string, string>(create.Tag.Properties ?? new Dictionary<string, string>()),
                    Keywords = new List<string>(create.Tag.Keywords ?? new List<string>())
                };
                lock (Tags)
                {
                    Tags[tag.Path] = (tag, Tags.TryGetValue(tag.Path, out var old) ? old.Current : null);
                    Save();
                }
                return new GenericResponse();
            case TagInfoQueryTagsRequest query:
                lock (Tags)
                {
                    return new TagInfoQueryTagsResponse { Tags = Tags.Values.Select(e => e.Tag).Where(t => query.Paths == null || query.Paths.Contains(t.Path)).ToList() };
                }
            case TagUpdateValuesRoutedMessage update:
                Ingest(update.Updates);
                return null;
            case TagInfoDeleteTagsRoutedMessage delete:
                Delete(delete.Paths);
                return null;
            default:
                return null;
        }
    }

    /// <summary>Keeps the last value of each known tag and broadcasts what was ingested; unknown tags are dropped.</summary>
    private static int Ingest(List<Update> updates)
    {
        List<UpdateWithAggregatesAndMetadata> ingested = new List<UpdateWithAggregatesAndMetadata>();
        lock (Tags)
        {
            foreach (Update update in updates ?? new List<Update>())
            {
                if (update?.Path != null && update.Updates?.Count > 0 && Tags.TryGetValue(update.Path, out var entry))
                {
                    Tags[update.Path] = (entry.Tag, update.Updates[update.Updates.Count - 1]);
                    ingested.Add(new UpdateWithAggregatesAndMetadata { Tag = entry.Tag, Updates = update.Updates.ToList() });
                }
            }
        }
        if (ingested.Count > 0)
        {
            MessageService.Broadcast(new TagNewTagsIngestedBroadcast { Updates = ingested });
        }
        return ingested.Count;
    }

    private static List<string> Delete(List<string> paths)
    {
        List<string> deleted;
        lock (Tags)
        {
            deleted = (paths ?? new List<string>()).Where(p => p != null && Tags.Remove(p)).ToList();
            if (deleted.Count > 0)
            {
                Save();
            }
        }
        if (deleted.Count > 0)
        {
            MessageService.Broadcast(new TagInfoDeletedTagsBroadcast { Tags = deleted });
        }
        return deleted;
    }

    private static object GetTag(string path)
    {
        (Tag Tag, TimestampedValue Current) entry;
        lock (Tags)
        {
            if (!Tags.TryGetValue(path, out entry))
            {
                return new HttpResponse(new Error(TagNotFound, path));
            }
        }
        TimestampedValue current = entry.Current;
        return new JObject
        {
            ["path"] = entry.Tag.Path,
            ["type"] = Tag.TypeName(entry.Tag.Type),
            ["properties"] = JObject.FromObject(entry.Tag.Properties),
            ["keywords"] = JArray.FromObject(entry.Tag.Keywords),
            ["collectAggregates"] = entry.Tag.CollectAggregates,
            ["current"] = current == null ? JValue.CreateNull() : new JObject
            {
                ["value"] = current.Value?.Value,
                ["type"] = Tag.TypeName(current.Value == null || current.Value.Type == DataType.UNKNOWN ? entry.Tag.Type : current.Value.Type),
                ["timestamp"] = current.Timestamp.ToString("o", CultureInfo.InvariantCulture)
            }
        };
    }

    /// <summary>Stores {"value": ...} as the tag's current value, typed as the tag, and ingests it.</summary>
    private static HttpResponse PutValue(string path, string body)
    {
        (Tag Tag, TimestampedValue Current) entry;
        lock (Tags)
        {
            if (!Tags.TryGetValue(path, out entry))
            {
                return new HttpResponse(new Error(TagNotFound, path));
            }
        }
        JToken token;
        try
        {
            token = JObject.Load(new JsonTextReader(new StringReader(body ?? string.Empty)) { DateParseHandling = DateParseHandling.None })["value"];
        }
        catch (JsonException e)
        {
            return new HttpResponse(new Error(WebServicesErrorCodes.InvalidJson, e.Message));
        }
        TypedValue value = new TypedValue { Type = entry.Tag.Type, Value = token is JValue scalar ? Convert.ToString(scalar.Value, CultureInfo.InvariantCulture) : null };
        if (value.Value == null || !Fits(value))
        {
            return new HttpResponse(new Error(WebServicesErrorCodes.InvalidJsonValueForKey, "value"));
        }
        Update update = new Update { Path = path, Updates = new List<TimestampedValue> { new TimestampedValue { Timestamp = DateTime.UtcNow, Value = value } } };
        return Ingest(new List<Update> { update }) > 0 ? HttpResponse.NoContent : new HttpResponse(new Error(TagNotFound, path));
    }

    /// <summary>Whether the text reads as the value's type.</summary>
    private static bool Fits(TypedValue value)
    {
        try
        {
            switch (value.Type)
            {
                case DataType.FLOAT64: _ = value.Double; break;
                case DataType.INT32: _ = value.Int; break;
                case DataType.INT64: return long.TryParse(value.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long _);
                case DataType.BOOLEAN: _ = value.Boolean; break;
                case DataType.TIMESTAMP: _ = value.DateTime; break;
            }
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
