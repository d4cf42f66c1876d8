// Stand-in for the platform's tag message library: tag objects, typed values, and the tag info and tag
// ingestion messages exchanged with the tag services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects
{
    /// <summary>Tag data types; each pair of names is one value.</summary>
    public enum DataType
    {
        UNKNOWN = 0,
        FLOAT64 = 1, Dbl = FLOAT64,
        INT32 = 2, I4 = INT32,
        INT64 = 3, U8 = INT64,
        STRING = 4, String = STRING,
        BOOLEAN = 5, Bool = BOOLEAN,
        TIMESTAMP = 6, TimeStamp = TIMESTAMP
    }
    public enum RetentionType
    {
        [EnumMember(Value = "NONE")] NONE,
        [EnumMember(Value = "DURATION")] DURATION,
        [EnumMember(Value = "COUNT")] COUNT,
        [EnumMember(Value = "PERMANENT")] PERMANENT
    }
    public class Tag
    {
        public string Path { get; set; }
        public DataType Type { get; set; }
        public bool CollectAggregates { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public List<string> Keywords { get; set; }

        /// <summary>The upper-case name of a data type.</summary>
        internal static string TypeName(DataType type) => type == DataType.UNKNOWN || !Enum.IsDefined(type)
            ? "UNKNOWN"
            : new[] { "FLOAT64", "INT32", "INT64", "STRING", "BOOLEAN", "TIMESTAMP" }[(int)type - 1];
    }

    /// <summary>A value as text with its type; each accessor parses the text (invariant culture) or throws InvalidOperationException.</summary>
    public class TypedValue
    {
        public string Value { get; set; }
        public DataType Type { get; set; }
        public bool Boolean => Parse(bool.TryParse(Value?.Trim(), out bool v), v);
        public double Double => Parse(double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v), v);
        public int Int => Parse(int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v), v);
        public ulong UInt64 => Parse(ulong.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong v), v);
        public string String => Parse(Value != null, Value);
        public DateTime DateTime => Parse(System.DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime v), v);

        private T Parse<T>(bool ok, T value) => ok ? value : throw new InvalidOperationException(string.Format("'{0}' is not a {1} value.", Value, typeof(T).Name));
    }
    public class TimestampedValue
    {
        public DateTime Timestamp { get; set; }
        public TypedValue Value { get; set; }
    }
    public class Update
    {
        public string Path { get; set; }
        public List<TimestampedValue> Updates { get; set; }
    }
    public class UpdateWithAggregatesAndMetadata
    {
        public Tag Tag { get; set; }
        public List<TimestampedValue> Updates { get; set; }
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages
{
    /// <summary>Creates (or replaces) a tag; answered by a GenericResponse.</summary>
    public class TagInfoCreateTagRoutedMessage : GenericMessage
    {
        public TagInfoCreateTagRoutedMessage(Tag tag) { Tag = tag; }
        public Tag Tag { get; }
    }

    /// <summary>Asks for tags by path (null: all); answered by a TagInfoQueryTagsResponse. The stand-in filters by path only.</summary>
    public class TagInfoQueryTagsRequest : GenericMessage
    {
        public TagInfoQueryTagsRequest(List<string> paths, List<string> keywords, Dictionary<string, string> properties, int skip, int take, bool returnCount)
        {
            Paths = paths;
        }

        public List<string> Paths { get; }
    }
    public class TagInfoQueryTagsResponse : GenericResponse
    {
        public List<Tag> Tags { get; set; }
    }
    public class TagInfoDeleteTagsRoutedMessage : GenericMessage
    {
        public TagInfoDeleteTagsRoutedMessage(List<string> paths) { Paths = paths; }
        public List<string> Paths { get; }
    }
    public class TagInfoDeletedTagsBroadcast : GenericMessage
    {
        public List<string> Tags { get; set; }
    }

    /// <summary>Conversions of received messages.</summary>
    public static class TagInfoMessageExtensions
    {
        public static TagInfoDeletedTagsBroadcast ToTagInfoDeletedTagsBroadcast(this GenericMessage message) => (TagInfoDeletedTagsBroadcast)message;
        public static TagInfoQueryTagsResponse ToTagInfoQueryTagsResponse(this GenericMessage message) => (TagInfoQueryTagsResponse)message;
    }
}

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TagIngestionMessages
{
    public class TagUpdateValuesRoutedMessage : GenericMessage
    {
        public TagUpdateValuesRoutedMessage(List<Update> updates) { Updates = updates; }
        public List<Update> Updates { get; }
    }
    public class TagNewTagsIngestedBroadcast : GenericMessage
    {
        public List<UpdateWithAggregatesAndMetadata> Updates { get; set; }
    }

    /// <summary>Conversions of received messages.</summary>
    public static class TagIngestionMessageExtensions
    {
        public static TagNewTagsIngestedBroadcast ToTagNewTagsIngestedBroadcast(this GenericMessage message) => (TagNewTagsIngestedBroadcast)message;
    }
}
