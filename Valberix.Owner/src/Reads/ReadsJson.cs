/*
 * Provides System.Text.Json metadata for the owner-side request, receipt and listing types, so
 * they can be read and written without reflection-based discovery. Each supported type has a
 * private cache field and a public property that resolves its JsonTypeInfo once through Options
 * and then reuses it. Where shown, a matching Create_ method builds that metadata. It first defers
 * to a converter registered on the options at runtime, otherwise it builds value or object
 * metadata itself, and it always stamps this context as the originating resolver. Object types
 * built from constructors, such as ModelDefault, pair a property table with a
 * constructor-parameter table that is matched to it by name.
 */
#nullable enable
#pragma warning disable 0168, 0219, 0414, 0649, 1591, 8600, 8601, 8602, 8603, 8604, 8605, 8618, 8620, 8631, 8765, 8766

namespace Valberix.Owner.Reads
{
    // The options below apply to every type in this context. JSON keys are snake_case_lower, so
    // the property Model becomes "model". Numbers must be real JSON numbers, so a quoted "1.5" is
    // rejected. Null is checked against nullable annotations on read and write. Required
    // constructor parameters must be present. Unknown JSON keys are skipped instead of failing the
    // read. Metadata mode means the object types get no direct serialize routine. The
    // JsonSerializable list names the types that can be passed at the top level.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(
        NumberHandling = global::System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Skip,
        GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.ServerList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.MachineList))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.TeamReading))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.ServerJob))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.MachineStatus))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.MachineVerification))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.JoinAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.JoinCode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.MoveAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.MoveReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.RenameAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.RespellAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.RenameReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.SignInAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.SignInCode))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.MachineReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.CheckAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.CheckReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.ActivationAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.ActivationReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.AgentAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.AccountAgentAsk))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Valberix.Owner.Reads.ServerAgentReceipt))]
    public sealed partial class ReadsJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Cache slot for the bool metadata. It is null until the Boolean property is first read.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        // The first read asks Options for the bool metadata, casts it to the typed form and stores
        // it through ??=, and later reads return the stored instance. Two threads racing on the
        // first read may both call GetTypeInfo, and the field keeps whichever assignment lands
        // last. The cast throws InvalidCastException if the options return metadata of another
        // generic type.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        // Builds the bool metadata that this context hands out, preferring a runtime converter
        // when the options carry one.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If a converter for bool was added to the options' converter list at runtime, the
            // library builds the metadata from it and the built-in path below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                // With no runtime override, the library's own boolean converter reads and writes
                // JSON true and false as a plain value type with no properties.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }
            // Marks this context as the source of the metadata on both paths, including when a
            // runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;
        // Lazily cached metadata for bool?, resolved once through Options in the same way as
        // Boolean.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));

        // Builds bool? metadata by wrapping the plain bool handling, unless a runtime converter
        // for bool? takes precedence.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                // The nullable converter is obtained from the options, so a JSON null maps to a
                // null bool? and any other token goes to the underlying bool converter.
                global::System.Text.Json.Serialization.JsonConverter<bool?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? _Double;
        // Lazily cached double metadata. Because number handling is Strict, a quoted number fails
        // on read, and NaN or infinity cannot be written.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));

        // Builds double metadata from the library's double converter unless the options supply
        // their own converter for double.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>? _NullableDouble;
        // Lazily cached metadata for double?, resolved once through Options and stored in
        // _NullableDouble.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> NullableDouble => _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> jsonTypeInfo))
            {
                // Wraps the double handling so a JSON null yields a null double? and any number is
                // read as double under the Strict rules.
                global::System.Text.Json.Serialization.JsonConverter<double?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.AgentBoxes>? _AgentBoxes;
        // Lazily cached metadata for AgentBoxes, stored on first read like the other properties.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.AgentBoxes> AgentBoxes => _AgentBoxes ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.AgentBoxes>)Options.GetTypeInfo(typeof(global::Valberix.Owner.Agents.AgentBoxes));

        // AgentBoxes is handled as a single value by its own converter, not as an object with
        // listed properties.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.AgentBoxes> Create_AgentBoxes(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Owner.Agents.AgentBoxes>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.AgentBoxes> jsonTypeInfo))
            {
                // A new AgentBoxesConverter is created on every call, passed through
                // ExpandConverter together with the target type and options, and then used as the
                // converter for the whole value. Any shape rules for AgentBoxes therefore live in
                // that converter.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::Valberix.Owner.Agents.AgentBoxes), new global::Valberix.Owner.Agents.AgentBoxesConverter(), options, true);
                // Value metadata is used here, so no property or constructor tables exist for
                // AgentBoxes, and the Strict number rule only matters where that converter itself
                // reads numbers.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Valberix.Owner.Agents.AgentBoxes>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ModelDefault>? _ModelDefault;
        // Lazily cached metadata for ModelDefault. Its property and constructor tables are built
        // in Create_ModelDefault below.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ModelDefault> ModelDefault => _ModelDefault ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ModelDefault>)Options.GetTypeInfo(typeof(global::Valberix.Owner.Agents.ModelDefault));

        // Builds object metadata for ModelDefault so that reading always goes through its
        // two-string constructor.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ModelDefault> Create_ModelDefault(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Owner.Agents.ModelDefault>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ModelDefault>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Valberix.Owner.Agents.ModelDefault>
                {
                    // No parameterless creator is given, so every read must construct through the
                    // constructor below. The init-only Model and Effort are filled only there. For
                    // example, {"model":"m1"} yields new ModelDefault("m1", null), because Effort
                    // falls back to its default.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Agents.ModelDefault((string?)args[0], (string?)args[1]),
                    PropertyMetadataInitializer = _ => ModelDefaultPropInit(options),
                    ConstructorParameterMetadataInitializer = ModelDefaultCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Agents.ModelDefault).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(string), typeof(string)} , null),
                    SerializeHandler = null,
                };

                // CreateObjectInfo combines the creator, the property table and the
                // constructor-parameter table. It calls the property and parameter initializers
                // rather than building the tables itself.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Valberix.Owner.Agents.ModelDefault>(options, objectInfo);
                // Null leaves number handling to the context-wide Strict setting and sets no
                // per-type override.
                jsonTypeInfo.NumberHandling = null;
            }
            // Stamps this context as the resolver that produced the ModelDefault metadata,
            // whichever branch built it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Builds the three property entries for ModelDefault: two serialized strings and one
        // ignored flag. The array length must match the three entries assigned below.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ModelDefaultPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // Model is a public, non-virtual property read through a static getter. No custom
                // converter is given, so the string handling from the options applies.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Agents.ModelDefault),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Agents.ModelDefault)obj).Model,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Never,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Model",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Agents.ModelDefault).GetProperty("Model", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // With no JsonPropertyName given, the key comes from the snake_case_lower policy, so
            // Model is written and read as "model".
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            // Effort mirrors Model. It is a string read by its getter and written under the key
            // "effort".
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The setter throws because Effort is init-only. Reads never reach it, because the
                // value is supplied to the constructor as parameter 1.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Agents.ModelDefault),
                Converter = null,
                Getter = static obj => ((global::Valberix.Owner.Agents.ModelDefault)obj).Effort,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Never,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Effort",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Agents.ModelDefault).GetProperty("Effort", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Entry 1 is for Effort. Its position in this array is separate from its constructor
            // position, and the two are paired by name.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // IsEmpty is listed only so that it can be excluded.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                // Because IgnoreCondition is Always and there is no getter or setter, IsEmpty is
                // never written. An "is_empty" key in input is treated as unmapped and skipped.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Valberix.Owner.Agents.ModelDefault),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsEmpty",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Valberix.Owner.Agents.ModelDefault).GetProperty("IsEmpty", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            // The ignored IsEmpty entry still takes slot 2, which is why the array was sized at
            // three.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            return properties;
        }

        // Lists the two ModelDefault constructor parameters in positional order, matching args[0]
        // and args[1] in the creator.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ModelDefaultCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Position 0 feeds args[0], cast to string?. It is optional and nullable, so a
                // missing or null "model" key gives null and does not fail under
                // RespectRequiredConstructorParameters.
                Name = "Model",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Position 1 feeds args[1]. It has the same optional, nullable rules as Model, so
                // an absent "effort" key constructs the object with Effort null.
                Name = "Effort",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ReportedModel>? _ReportedModel;
        // Lazily cached metadata for ReportedModel, resolved once through Options and stored in
        // _ReportedModel.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ReportedModel> ReportedModel => _ReportedModel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ReportedModel>)Options.GetTypeInfo(typeof(global::Valberix.Owner.Agents.ReportedModel));

        // Builds object metadata for ReportedModel. Like ModelDefault, it is read only through its
        // constructor.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ReportedModel> Create_ReportedModel(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Valberix.Owner.Agents.ReportedModel>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ReportedModel>? jsonTypeInfo))
            {
                // The creator below takes a double and two nullable strings. Its property and
                // parameter tables come from ReportedModelPropInit and ReportedModelCtorParamInit.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Valberix.Owner.Agents.ReportedModel>
                {
                    // With no parameterless creator, every read constructs through
                    // ReportedModel(double, string?, string?). The first argument is unboxed from
                    // args[0] with a cast to double.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Valberix.Owner.Agents.ReportedModel((double)args[0], (string?)args[1], (string?)args[2]),
                    PropertyMetadataInitializer = _ => ReportedModelPropInit(options),
                    ConstructorParameterMetadataInitializer = ReportedModelCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Valberix.Owner.Agents.ReportedModel).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{typeof(double), typeof(string), typeof(string)} , null),
                    SerializeHandler = null,
                };

                // Combines the creator, the property table and the parameter table into the
                // ReportedModel metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Valberix.Owner.Agents.ReportedModel>(options, objectInfo);
                // No per-type override is set here, so the double parameter still follows the
                // context-wide Strict rule and a quoted number in input is rejected.
                jsonTypeInfo.NumberHandling = null;
            }
            // Records this context as the resolver that supplied the ReportedModel metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // The fields that follow are per-type cache slots, and each one starts null. They cover
        // agent settings, the Reads ask, receipt and reading types, string-keyed read-only
        // dictionaries, read-only lists, JsonElement, Uri, long and string.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.RuntimeSwitch>? _RuntimeSwitch;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.ScreenSettingsInput>? _ScreenSettingsInput;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.TeamMachine>? _TeamMachine;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Agents.VaultGrant>? _VaultGrant;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.AccountAgentAsk>? _AccountAgentAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ActivationAsk>? _ActivationAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ActivationCheck>? _ActivationCheck;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ActivationReceipt>? _ActivationReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.AgentAsk>? _AgentAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.CheckAsk>? _CheckAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.CheckReceipt>? _CheckReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.JobPrompt>? _JobPrompt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.JoinAsk>? _JoinAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.JoinCode>? _JoinCode;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.JoinState>? _JoinState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineCheck>? _MachineCheck;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineList>? _MachineList;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineLogin>? _MachineLogin;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineReceipt>? _MachineReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineRuntime>? _MachineRuntime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineStatus>? _MachineStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineUpdate>? _MachineUpdate;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MachineVerification>? _MachineVerification;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MoveAsk>? _MoveAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.MoveReceipt>? _MoveReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ReadingRuntime>? _ReadingRuntime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ReadingSecurity>? _ReadingSecurity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ReadingSystem>? _ReadingSystem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.RenameAsk>? _RenameAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.RenameReceipt>? _RenameReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.RespellAsk>? _RespellAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ServerAgentReceipt>? _ServerAgentReceipt;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ServerEntry>? _ServerEntry;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ServerJob>? _ServerJob;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ServerList>? _ServerList;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.ServerReading>? _ServerReading;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.SignInAsk>? _SignInAsk;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.SignInCode>? _SignInCode;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.TeamLine>? _TeamLine;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.TeamPlacement>? _TeamPlacement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.TeamReading>? _TeamReading;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Valberix.Owner.Reads.VerificationItem>? _VerificationItem;
        // The string-keyed dictionary slots cover maps of model defaults, team machines, reading
        // runtimes, string lists, longs and strings. Under Strict handling, the long values must
        // be JSON numbers.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Agents.ModelDefault>>? _IReadOnlyDictionaryStringModelDefault;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Agents.TeamMachine>>? _IReadOnlyDictionaryStringTeamMachine;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::Valberix.Owner.Reads.ReadingRuntime>>? _IReadOnlyDictionaryStringReadingRuntime;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::System.Collections.Generic.IReadOnlyList<string>>>? _IReadOnlyDictionaryStringIReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, long>>? _IReadOnlyDictionaryStringInt64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>? _IReadOnlyDictionaryStringString;
        // Read-only list slots for machine statuses, server entries, team lines, verification
        // items and plain strings.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.MachineStatus>>? _IReadOnlyListMachineStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.ServerEntry>>? _IReadOnlyListServerEntry;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.TeamLine>>? _IReadOnlyListTeamLine;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Valberix.Owner.Reads.VerificationItem>>? _IReadOnlyListVerificationItem;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        // JsonElement and its nullable form let a value be kept as raw JSON and not bound to a
        // typed shape.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?>? _NullableJsonElement;
        // Cache slots for Uri, long, long? and string metadata.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Uri>? _Uri;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>? _NullableInt64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;

        // Combines instance, public and non-public, which is the same flag set the
        // attribute-provider lambdas above pass inline, so member lookups find members whatever
        // their access.
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
    }
}
#pragma warning restore 0168, 0219, 0414, 0649, 1591, 8600, 8601, 8602, 8603, 8604, 8605, 8618, 8620, 8631, 8765, 8766
