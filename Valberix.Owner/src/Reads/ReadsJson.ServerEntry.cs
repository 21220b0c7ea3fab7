/*
 * Gives System.Text.Json the property metadata for ServerEntry so the ReadsJson context can write
 * and read it through typed getter lambdas instead of discovering members on its own.
 * ServerEntryPropInit takes the serializer options and returns 19 JsonPropertyInfo entries, one
 * per public property of ServerEntry. Each entry pairs a static getter with a setter rule and, for
 * a few reference-typed members, nullability flags. Sixteen entries have a setter that throws, and
 * the last three have no setter. Naming, converters, ignore rules and number handling are left at
 * null or default, so the options passed in decide them.
 */
#pragma warning disable CS0162 // Unreachable code detected
#nullable disable annotations

#pragma warning disable CA1869 // A cached 'JsonSerializerOptions' instance can be used to improve performance
#pragma warning disable CA1861 // Avoid constant arrays as arguments
#pragma warning disable SA1118 // Parameter should not span multiple lines

namespace Valberix.Owner.Reads
{
    public sealed partial class ReadsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Every entry is created against the options argument, so each JsonPropertyInfo is bound
        /// to those options. The array's element order is the order in which the properties are
        /// handed to the serializer, which lists them in that order when writing unless attributes
        /// on ServerEntry reorder them.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ServerEntryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size 19 must match the filled indices 0 through 18 below. Adding or removing a
            // ServerEntry property means changing this count and the index of every later entry
            // together; otherwise a slot stays null or an index runs past the end of the array.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[19];
            // Name, index 0: the getter casts the boxed object to ServerEntry, so handing it any
            // other type throws InvalidCastException rather than returning a value.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                // These three flags describe the member as a public, non-virtual property rather
                // than a field. The later entries repeat the same values, and they should stay in
                // step with how each property is actually declared on ServerEntry.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Name,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Because Converter is null, the string converter is taken from the options at this
            // point. Because JsonPropertyName is null, the JSON name is PropertyName run through
            // the options' naming policy, if one is set.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            // Marks the Name getter as non-nullable. When options.RespectNullableAnnotations is
            // on, writing a ServerEntry whose Name is null fails instead of emitting a JSON null.
            // With that option off, this flag changes nothing.
            properties[0].IsGetNullable = false;
            // The read-side counterpart: under the same option, a JSON null for Name is rejected
            // rather than accepted. Any other string, including an empty one, passes both checks.
            properties[0].IsSetNullable = false;
            // Hub, index 1, is a bool. As a value type it can never be null, so no nullability
            // flags follow its CreatePropertyInfo call.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // The setter in each of the first sixteen entries throws InvalidOperationException
                // if the serializer ever tries to assign through it. Assigning Hub, or any of the
                // other init-only members, cannot happen through this metadata.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Hub,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hub",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Hub", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // IgnoreCondition and NumberHandling are left at default, so whether a false Hub is
            // skipped on write depends on the options' DefaultIgnoreCondition. For example,
            // WhenWritingDefault would omit it.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info1);
            // Joined, index 2, is another bool, so it needs no nullability flags either.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // AttributeProviderFactory runs only when attribute data is requested. It looks
                // the property up by exact name and exact type, so changing Joined's type on
                // ServerEntry without updating typeof(Boolean) here makes that lookup return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Joined,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Joined",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Joined", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info2);
            // Agents, index 3, is declared as IReadOnlyList<string>. Its converter is chosen from
            // the options for that interface type, and on write the list is enumerated into a JSON
            // array in list order.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Agents,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Agents",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Agents", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Agents gets the same non-null treatment as Name. Under RespectNullableAnnotations, a
            // null list fails on write, while an empty list is still valid and is written as [].
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info3);
            properties[3].IsGetNullable = false;
            // On read, a JSON null for Agents is refused under that option, although assigning a
            // non-null array is still blocked by the throwing setter above.
            properties[3].IsSetNullable = false;
            // Available, index 4, is a bool, so no nullability flags are set.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Available,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Available",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Available", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info4);
            // Why, index 5, has the same list type and the same non-null getter and setter flags
            // as Agents. The two behave alike for null and empty input.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Why,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Why",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Why", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), global::System.Type.EmptyTypes, modifiers: null),
            };
            // The flags must be set after CreatePropertyInfo returns, because they are properties
            // of the finished JsonPropertyInfo rather than of the JsonPropertyInfoValues record.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;
            // Kind, index 6, is a string like Name but gets no nullability flags afterwards. A
            // null Kind is therefore written as JSON null, unless the options' ignore condition
            // drops null values.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Kind,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info6);
            // Address, index 7, follows the Kind pattern: it is a string with no non-null flags,
            // so null is written as-is.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Address,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Address",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Address", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info7);
            // User, index 8, is the same kind of entry as Address, with a string getter, a
            // throwing setter and no nullability flags.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).User,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "User",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("User", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info8);
            // Reading, index 9, has type ServerReading. Its own member layout is not described
            // here; the serializer finds it through the options' type-info resolver, so
            // ServerReading must be resolvable there as well.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Valberix.Owner.Reads.ServerReading>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Reading,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Reading",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Reading", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Valberix.Owner.Reads.ServerReading), global::System.Type.EmptyTypes, modifiers: null),
            };
            // No nullability flags are set, so a null Reading is written as JSON null, subject to
            // the options' ignore condition.
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Reads.ServerReading>(options, info9);
            // Job, index 10, works like Reading: its ServerJob shape comes from the resolver in
            // the options, and a null Job is not rejected.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Valberix.Owner.Reads.ServerJob>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Job,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Job",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Job", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Valberix.Owner.Reads.ServerJob), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Valberix.Owner.Reads.ServerJob>(options, info10);
            // Load, index 11, is a JsonElement? and holds a raw JSON subtree rather than a typed
            // object. On write, a value is copied through as it stands and null becomes JSON null.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Load,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Load",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Load", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), global::System.Type.EmptyTypes, modifiers: null),
            };
            // Being a Nullable of a struct, Load already admits null, so no IsGetNullable or
            // IsSetNullable override is needed.
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, info11);
            // Hardening, index 12, has the same JsonElement? shape as Load. Whatever JSON it
            // carries, whether an object, array or scalar, is written unchanged.
            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Hardening,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hardening",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Hardening", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, info12);
            // Access, index 13, is the third JsonElement? member and follows the same null and
            // pass-through rules as Load and Hardening.
            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.Text.Json.JsonElement>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Access,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Access",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Access", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<global::System.Text.Json.JsonElement>), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.Text.Json.JsonElement>>(options, info13);
            // ModelProviders, index 14, is a string list like Agents but has no non-null flags, so
            // a null list is allowed and written as null. For example, under a camelCase naming
            // policy its JSON name becomes modelProviders.
            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::System.String>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).ModelProviders,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ModelProviders",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("ModelProviders", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::System.String>>(options, info14);
            // InstallEnded, index 15, is a plain string rather than a date type. Whatever text it
            // holds is written unchanged, with no date formatting or parsing from the serializer.
            var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).InstallEnded,
                Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "InstallEnded",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("InstallEnded", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            // InstallEnded is the last entry with a throwing setter; the three that follow use a
            // null setter instead.
            properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info15);
            // IsMac, index 16, has Setter = null, marking it as get-only. It is written out, but
            // the serializer has no way to assign it when reading.
            var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                // Apart from the null setter, the flags match the earlier entries: a public,
                // non-virtual property whose name and handling come from the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).IsMac,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsMac",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("IsMac", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            // With no setter, an IsMac value in incoming JSON cannot reach the object through this
            // entry, so a round trip does not carry a written value back in.
            properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info16);
            // TakesModelAccounts, index 17, is another get-only bool, written on output and never
            // assigned from input.
            var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).TakesModelAccounts,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TakesModelAccounts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("TakesModelAccounts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Boolean), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info17);
            // Symbol, index 18, is a get-only string and the last slot, so it fills the final
            // position of the 19-element array.
            var info18 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Reads.ServerEntry),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Reads.ServerEntry)obj).Symbol,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Symbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Reads.ServerEntry).GetProperty("Symbol", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[18] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info18);
            // Only the getter flag is set here, since Symbol has no setter to guard. Under
            // RespectNullableAnnotations, a null Symbol fails on write.
            properties[18].IsGetNullable = false;
            // The array is returned fully populated, with indices 0 through 18 each holding the
            // entry built above, in ServerEntry's member order.
            return properties;
        }
    }
}
