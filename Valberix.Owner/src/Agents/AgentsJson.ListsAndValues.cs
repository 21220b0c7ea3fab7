#pragma warning disable CS8618

namespace Valberix.Owner.Agents;

internal sealed partial class AgentsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Every instance reports the same static s_defaultOptions reference as its default options;
    /// the base context reads this property when no options are handed to its constructor, as in
    /// the parameterless constructor that passes null.
    /// </summary>
    protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{Valberix.Owner.Agents.AgentSettingChange}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>> IReadOnlyListAgentSettingChange
    {
        // The first read asks Options for the metadata of IReadOnlyList<AgentSettingChange>, casts
        // it to the typed form and stores it in the property's implicit backing field; later reads
        // return the stored object without calling Options again. There is no lock, so two threads
        // reading at once may both call Options.GetTypeInfo, and the later assignment is the one
        // kept.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>)));
    }

    /// <summary>
    /// Works only from the options passed in, not from this context's Options property, and returns
    /// metadata for the whole list type rather than for its elements.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>> Create_IReadOnlyListAgentSettingChange(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter in options.Converters that claims IReadOnlyList<AgentSettingChange> takes
        // precedence: the whole list is then handled as one value by that converter, and the
        // collection metadata below is never built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>> jsonTypeInfo))
        {
            // Collection metadata for the list type; only the two members below are set, and
            // everything else keeps the library defaults.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>>
            {
                // No object creator is supplied because IReadOnlyList<T> is an interface with no
                // constructor to call, so creating the instance on read is left to the library's
                // enumerable handling.
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // CreateIEnumerableInfo pairs the list type with its element type AgentSettingChange,
            // so each element is read and written through the element type's own metadata from the
            // same options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.AgentSettingChange>, global::Valberix.Owner.Agents.AgentSettingChange>(options, objectInfo);
            // A null NumberHandling sets no per-type override, so any number handling follows
            // whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }
        // Both the custom-converter branch and the built-in branch end here, so every JsonTypeInfo
        // this method returns records this context as the resolver that produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{Valberix.Owner.Agents.MoveTarget}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>> IReadOnlyListMoveTarget
    {
        // Same one-time caching as the other properties, here for IReadOnlyList<MoveTarget>; the
        // cast cannot mismatch because the requested type and the property type are the same
        // closed list type.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>> Create_IReadOnlyListMoveTarget(global::System.Text.Json.JsonSerializerOptions options)
    {
        // For example, if options.Converters holds one converter whose CanConvert returns true for
        // IReadOnlyList<MoveTarget>, jsonTypeInfo comes from that converter and the branch below
        // is skipped entirely.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>>
            {
                // Left null for the same reason as in the other list builders: the declared type
                // is an interface.
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Element type MoveTarget is named explicitly so element metadata is looked up per
            // item rather than per list.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.MoveTarget>, global::Valberix.Owner.Agents.MoveTarget>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        // Set after the branch so the custom-converter result is marked too, not only the built-in
        // one.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{Valberix.Owner.Agents.ReportingChange}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>> IReadOnlyListReportingChange
    {
        // Cached metadata for IReadOnlyList<ReportingChange>; the first read fixes the stored
        // value for the lifetime of this context instance.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>> Create_IReadOnlyListReportingChange(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The check uses the closed list type, so a converter registered only for ReportingChange
        // does not match here; it can still apply to each element through the element metadata.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>>
            {
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Builds enumerable metadata whose element type is ReportingChange.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingChange>, global::Valberix.Owner.Agents.ReportingChange>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        // Marks the metadata as coming from this context whichever branch produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{Valberix.Owner.Agents.ReportingLinePosition}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>> IReadOnlyListReportingLinePosition
    {
        // Cached metadata for IReadOnlyList<ReportingLinePosition>, fetched through Options on the
        // first read only.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>> Create_IReadOnlyListReportingLinePosition(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Custom converters for the list type win over the built-in collection metadata built
        // below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>>
            {
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Element type ReportingLinePosition drives how each item in the list is serialized.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.ReportingLinePosition>, global::Valberix.Owner.Agents.ReportingLinePosition>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{Valberix.Owner.Agents.RuntimeModelOption}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>> IReadOnlyListRuntimeModelOption
    {
        // Cached metadata for IReadOnlyList<RuntimeModelOption>, obtained from Options on first
        // use.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>> Create_IReadOnlyListRuntimeModelOption(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Falls through to the built-in collection metadata only when no registered converter
        // accepts this list type.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>>
            {
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Pairs the list type with RuntimeModelOption as its element type.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Agents.RuntimeModelOption>, global::Valberix.Owner.Agents.RuntimeModelOption>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{Valberix.Owner.Reads.TeamLine}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>> IReadOnlyListTeamLine
    {
        // Cached metadata for IReadOnlyList<TeamLine>; the element type lives in the Reads
        // namespace but is resolved through the same Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>> Create_IReadOnlyListTeamLine(global::System.Text.Json.JsonSerializerOptions options)
    {
        // As with the other lists, a matching converter in options.Converters replaces the
        // collection metadata.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>>
            {
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Element type TeamLine supplies the per-item metadata.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>, global::Valberix.Owner.Reads.TeamLine>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{long}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<long>> IReadOnlyListInt64
    {
        // Cached metadata for a list of long values, read once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<long>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<long>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<long>> Create_IReadOnlyListInt64(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered only for long does not satisfy this check, because
        // JsonConverter<long> accepts typeof(long) and not the list type.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<long>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<long>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<long>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<long>>
            {
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Elements use the long metadata, so each item is written as a JSON number unless the
            // options change number handling.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<long>, long>(options, objectInfo);
            // No per-type number handling is set on the list; the options decide, for example,
            // whether quoted numbers are accepted for the elements.
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Collections.Generic.IReadOnlyList{string}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
    {
        // Cached metadata for a list of strings, read once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter for the list of strings as a whole replaces the default array handling.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                ObjectCreator = null,
                SerializeHandler = null,
            };

            // Elements use the string metadata, so a JSON null inside the array reads as a null
            // string entry.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Text.Json.JsonDocument"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonDocument> JsonDocument
    {
        // Cached metadata for JsonDocument, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonDocument>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonDocument)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonDocument> Create_JsonDocument(global::System.Text.Json.JsonSerializerOptions options)
    {
        // JsonDocument is not a collection, so without a custom converter it goes straight to
        // value metadata.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonDocument>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonDocument> jsonTypeInfo))
        {
            // The library's JsonDocumentConverter treats the document as a single value holding
            // any JSON, not as an object with properties to map.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonDocument>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonDocumentConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Text.Json.JsonElement"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
    {
        // Cached metadata for JsonElement, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
        {
            // The built-in JsonElementConverter reads and writes any JSON token as one JsonElement
            // value.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Nullable{JsonElement}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Text.Json.JsonElement>> NullableJsonElement
    {
        // Cached metadata for Nullable<JsonElement>, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Text.Json.JsonElement>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Text.Json.JsonElement>> Create_NullableJsonElement(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Text.Json.JsonElement>> jsonTypeInfo))
        {
            // GetNullableConverter wraps the converter the options yield for JsonElement, so the
            // nullable form reuses whatever converter handles JsonElement, including a custom one.
            global::System.Text.Json.Serialization.JsonConverter numberHandlingConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Text.Json.JsonElement>(options);
            // The wrapped converter becomes plain value metadata for the nullable type.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, numberHandlingConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="int"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
    {
        // Cached metadata for int, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
        {
            // Int32Converter reads and writes JSON numbers; out-of-range or non-integer numbers
            // fail to read as int.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="long"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
    {
        // Cached metadata for long, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
        {
            // Int64Converter handles plain JSON numbers for long; for example 42 reads as 42L.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="global::System.Nullable{long}"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> NullableInt64
    {
        // Cached metadata for long?, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>>)Options.GetTypeInfo(typeof(global::System.Nullable<long>)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<long>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>> jsonTypeInfo))
        {
            // The nullable wrapper is built over the converter the options give for long, so JSON
            // null reads as a null long? and 42 reads as 42.
            global::System.Text.Json.Serialization.JsonConverter numberHandlingConverter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
            // The wrapped converter is used directly as value metadata for Nullable<long>.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<long>>(options, numberHandlingConverter);
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Metadata for type <see cref="string"/>.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String
    {
        // Cached metadata for string, fetched once from Options.
        get => field ?? (field = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> jsonTypeInfo))
        {
            // StringConverter maps JSON strings to .NET strings, and a JSON null reads as a null
            // reference.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
        }
        // Marked like every other metadata object in this context, including this simplest case.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Creates an instance of <see cref="global::Valberix.Owner.Agents.AgentsJson"/> using the options
    /// bound to the runtimes generated metadata.
    /// </summary>
    public AgentsJson() : base(null)
    {
    }

    /// <summary>
    /// Creates an instance of <see cref="global::Valberix.Owner.Agents.AgentsJson"/> using the provided options.
    /// </summary>
    public AgentsJson(global::System.Text.Json.JsonSerializerOptions options) : base(options)
    {
    }
    /// <summary>
    /// Returns true with value-style metadata when the options carry a converter for
    /// TJsonMetadataType, and false with jsonTypeInfo set to null otherwise; every Create_ method
    /// builds its default metadata only on false.
    /// </summary>
    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
        // The lookup is by the exact closed type, for example typeof(IReadOnlyList<long>), not by
        // any element or base type.
        global::System.Text.Json.Serialization.JsonConverter? customConverter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
        if (customConverter is not null)
        {
            // Even a collection type is wrapped with CreateValueInfo here, because the custom
            // converter then owns the whole JSON shape of the value.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, customConverter);
            return true;
        }

        // The out parameter has to be assigned on every path; null tells the caller to build its
        // own metadata.
        jsonTypeInfo = null;
        return false;
    }

    /// <summary>
    /// Returns the first converter in options.Converters that accepts the type, expanded if it is a
    /// factory, or null when none accepts it.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        // Scans by index in registration order, so the earliest match wins: with [A, B] where both
        // accept long, A is used and B is never consulted.
        for (int i = 0; i < options.Converters.Count; i++)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
            // The null-conditional test treats a null entry as non-matching instead of throwing,
            // so the scan moves on to the next index.
            if (converter?.CanConvert(type) == true)
            {
                // validateCanConvert is false because CanConvert has just returned true for this
                // type.
                return ExpandConverter(type, converter, options, validateCanConvert: false);
            }
        }

        // Also reached when Converters is empty, since the loop body never runs.
        return null;
    }

    /// <summary>
    /// Turns a converter into one usable for the given type: plain converters pass through
    /// unchanged, and factories are asked for a concrete converter.
    /// </summary>
    private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
    {
        // When validation is requested, a converter that rejects the type fails fast with an
        // InvalidOperationException naming both the converter type and the target type.
        if (validateCanConvert && !converter.CanConvert(type))
        {
            throw new global::System.InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
        }

        if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
        {
            // The factory receives the same options, so the converter it produces can depend on
            // their settings.
            converter = factory.CreateConverter(type, options);
            // A factory must yield a concrete converter; null or another factory is rejected, so
            // expansion never recurses and never returns null.
            if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
            {
                throw new global::System.InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
            }
        }

        // For a non-factory converter this is the same instance that was passed in.
        return converter;
    }

    /// <summary>
    /// Gets the JsonTypeInfo for a given type.
    /// </summary>
    /// <param name="type">The type to get type info for.</param>
    /// <returns>The JsonTypeInfo for the type, or <see langword="null"/> if the type was not a known serializable type.</returns>
    public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
    {
        // The boolean result of TryGetTypeInfo is ignored because the out value already carries
        // the outcome: it stays null when the type is unknown to the resolvers in Options.
        Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
        // Callers must handle null here, for example for a type that no resolver configured in
        // Options supports.
        return typeInfo;
    }
}
#pragma warning restore CS8618
