/*
 * Describes to System.Text.Json how to read and write the engine protocol types as JSON, without
 * discovering their shape at run time. Each type has three parts: a cache field, a public property
 * that fills the cache from Options.GetTypeInfo, and a Create_ method that builds the metadata. A
 * Create_ method first defers to any runtime custom converter in the options. Otherwise it builds
 * value or object metadata, with property descriptors supplied lazily by a PropInit method and a
 * direct write path supplied by a SerializeHandler. Caches are per context instance, and every
 * Create_ method stamps its result with this context as the originating resolver.
 */
#pragma warning disable
namespace PelmeTix.EngineProtocol
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.EngineProtocol.EngineRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.EngineProtocol.EngineMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::PelmeTix.EngineProtocol.LayoutDto))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    internal sealed partial class EngineJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Per-type metadata caches for this context instance; each holds null until its type is
        /// first requested and then keeps the same JsonTypeInfo object for later calls.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.EngineRequest> _EngineRequest;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.LayoutDto> _LayoutDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.MetricsDto> _MetricsDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.PhaseDto> _PhaseDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.PlacementDto> _PlacementDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.PointDto> _PointDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.ProgressDto> _ProgressDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.ResultDto> _ResultDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.SheetLayoutDto> _SheetLayoutDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.SheetMetricsDto> _SheetMetricsDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.ViolationDto> _ViolationDto;
        /// <summary>
        /// Guid-keyed dictionary metadata; System.Text.Json writes and reads the Guid keys as JSON
        /// property-name strings, so keys must parse as Guids on the way back in.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.Guid, int>> _DictionaryGuidInt32;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> _ListDouble;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>> _ListAttemptDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>> _ListPhaseDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>> _ListPlacementDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>> _ListSheetLayoutDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>> _ListSheetMetricsDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>> _ListViolationDto;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid>> _ListGuid;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> _ListString;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> _DateTime;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> _Guid;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid?> _NullableGuid;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;

        /// <summary>
        /// Cache behind the Boolean property; null means it has not been requested yet on this
        /// instance.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            // The ??= fills the cache on the first read only, but it is not atomic, so two threads
            // reading at once may each call GetTypeInfo and the later assignment is kept. The cast
            // throws InvalidCastException if the options return info for a different type.
            get => _Boolean ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        /// <summary>
        /// Builds the bool metadata; the resulting info carries no properties, only a converter.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            // TryGetTypeInfoForRuntimeCustomConverter succeeds when the options carry a converter
            // for bool. That converter then wins over the built-in one, so user configuration can
            // change how bool values are written.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Boolean>(options, out JsonTypeInfo<global::System.Boolean> jsonTypeInfo))
            {
                // No custom converter was found, so the library's built-in BooleanConverter
                // handles plain true/false tokens.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Boolean>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            // Set on both branches, so the info records this context as its source whether it came
            // from a custom converter or the built-in one.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Cache behind the Double property, used for every double-typed member such as Utilization
        /// and ElapsedMs.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> _Double;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
        {
            // Same lazy pattern as Boolean: the first read stores the options' info, and later
            // reads return the stored object.
            get => _Double ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }

        /// <summary>
        /// Builds double metadata, checking for a runtime custom converter before falling back to
        /// the built-in one.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Double>(options, out JsonTypeInfo<global::System.Double> jsonTypeInfo))
            {
                // The built-in DoubleConverter follows the options' number handling. Under the
                // default, NaN and infinities cannot be written and quoted numbers are rejected on
                // read.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Cache behind the AttemptDto property; null until the first request on this instance.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.AttemptDto> _AttemptDto;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.AttemptDto> AttemptDto
        {
            // The cast ties the returned info to AttemptDto; a mismatched registration in the
            // options would fail here rather than later during serialization.
            get => _AttemptDto ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.AttemptDto>)Options.GetTypeInfo(typeof(global::PelmeTix.EngineProtocol.AttemptDto));
        }

        /// <summary>
        /// Builds AttemptDto metadata with three pieces: a parameterless creator for reading,
        /// deferred property descriptors, and a direct write handler.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.AttemptDto> Create_AttemptDto(JsonSerializerOptions options)
        {
            // A runtime custom converter for AttemptDto replaces everything below, including the
            // property list and the write handler.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelmeTix.EngineProtocol.AttemptDto>(options, out JsonTypeInfo<global::PelmeTix.EngineProtocol.AttemptDto> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::PelmeTix.EngineProtocol.AttemptDto>()
                {
                    // Reading always starts from the parameterless constructor and then assigns
                    // members through the descriptors' Setters.
                    // ObjectWithParameterizedConstructorCreator is null, so no JSON value is ever
                    // bound through constructor arguments.
                    ObjectCreator = () => new global::PelmeTix.EngineProtocol.AttemptDto(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => AttemptDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = AttemptDtoSerializeHandler,
                };

                // PropertyMetadataInitializer defers AttemptDtoPropInit until the library needs
                // the descriptors, so writes that only use the direct handler never build them.
                // SerializeHandler is AttemptDtoSerializeHandler, which must emit the same names
                // and values as the descriptors; adding a member to one without the other makes
                // the two paths produce different JSON.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::PelmeTix.EngineProtocol.AttemptDto>(options, objectInfo);
                // With default number handling, numeric members accept only JSON number tokens on
                // read, and quoted numbers such as "3" are rejected.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one descriptor per serialized AttemptDto member. The array length must match the
        /// number of infoN blocks, and slots 0 to 12 follow the order in which
        /// AttemptDtoSerializeHandler writes the members.
        /// </summary>
        private static JsonPropertyInfo[] AttemptDtoPropInit(JsonSerializerOptions options)
        {
            // Sized for exactly 13 members; adding a member means growing this array and filling
            // the new slot, or CreatePropertyInfo results will be lost or an index will be out of
            // range.
            var properties = new JsonPropertyInfo[13];

            // With Converter left null, the int converter comes from the options. With
            // JsonPropertyName null, the JSON name is PropertyName "Number", subject to any naming
            // policy set in the options.
            var info0 = new JsonPropertyInfoValues<global::System.Int32>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Number,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Number = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Number", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Each CreatePropertyInfo call binds a descriptor to these options, so the array built
            // here belongs to one options instance.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);

            // Strategy is the only plain string member; the Getter and Setter lambdas cast obj to
            // AttemptDto and throw InvalidCastException for any other object.
            var info1 = new JsonPropertyInfoValues<global::System.String>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Strategy,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Strategy = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Strategy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Strategy", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Stores the Strategy descriptor in slot 1, matching its second position in the write
            // handler.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            // Marks Strategy as non-nullable for writing. Only when the options enable
            // RespectNullableAnnotations does a null Strategy make serialization throw; otherwise
            // null is written as JSON null.
            properties[1].IsGetNullable = false;
            // The read-side counterpart: with RespectNullableAnnotations on, a JSON null for
            // Strategy throws instead of assigning null.
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<global::System.Int32>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Seed,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Seed = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Seed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Seed", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Seed is an int, so a JSON number with a fraction, such as 1.5, or one outside Int32
            // range fails to read.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Utilization,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Utilization = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Utilization",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Utilization", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Utilization is a double; under default number handling, a NaN or infinite value
            // cannot be written.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.Int32>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Sheets,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Sheets = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Sheets",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Sheets", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Sheets uses the same int rules as Number and Seed.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.Int32>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Placed,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Placed = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Placed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Placed", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Placed uses the same int rules as Number and Seed.
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.Double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).CutLengthMm,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).CutLengthMm = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CutLengthMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("CutLengthMm", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CutLengthMm is a double under default number handling, like Utilization.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info6);

            var info7 = new JsonPropertyInfoValues<global::System.Int32>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Pierces,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Pierces = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Pierces",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Pierces", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Int32), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Pierces uses the same int rules as the other int members.
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info7);

            // Score is a list of doubles, described by the List<double> metadata rather than a
            // scalar converter.
            var info8 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<double>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Score,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Score = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Score",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Score", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<double>), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Slot 8 holds Score, which the write handler emits through ListDoubleSerializeHandler
            // instead of a WriteNumber call.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<double>>(options, info8);
            // Score is marked non-nullable when written; with RespectNullableAnnotations on, a
            // null list throws instead of becoming JSON null.
            properties[8].IsGetNullable = false;
            // With RespectNullableAnnotations on, reading "Score": null throws; a missing Score
            // leaves whatever the constructor assigned.
            properties[8].IsSetNullable = false;

            var info9 = new JsonPropertyInfoValues<global::System.Double>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).ElapsedMs,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).ElapsedMs = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ElapsedMs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("ElapsedMs", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null),
            };
            // ElapsedMs is a double, so a NaN or infinite value is rejected on write under the
            // default handling.
            properties[9] = JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info9);

            var info10 = new JsonPropertyInfoValues<global::System.DateTime>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).TimestampUtc,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).TimestampUtc = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TimestampUtc",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("TimestampUtc", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };
            // TimestampUtc is read and written as an ISO 8601 string. Its DateTimeKind shapes the
            // text: a Utc value gets a Z suffix, a Local value gets an offset, and an Unspecified
            // value gets neither.
            properties[10] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info10);

            var info11 = new JsonPropertyInfoValues<global::System.Boolean>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).IsRecord,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).IsRecord = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsRecord",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("IsRecord", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            // IsRecord accepts only JSON true or false tokens; a string such as "true" fails to
            // read.
            properties[11] = JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info11);

            // Layout nests a whole LayoutDto object, with no nullability marks, so a null Layout
            // is allowed in both directions.
            var info12 = new JsonPropertyInfoValues<global::PelmeTix.EngineProtocol.LayoutDto>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.AttemptDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Layout,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.AttemptDto)obj).Layout = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Layout",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.AttemptDto).GetProperty("Layout", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, typeof(global::PelmeTix.EngineProtocol.LayoutDto), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Last slot; the descriptor count now matches the write handler's 13 members.
            properties[12] = JsonMetadataServices.CreatePropertyInfo<global::PelmeTix.EngineProtocol.LayoutDto>(options, info12);

            return properties;
        }

        /// <summary>
        /// Instance members of any visibility, the same combination the reflection lookups above
        /// spell out inline.
        /// </summary>
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        /// <summary>
        /// Writes an AttemptDto straight to the writer, without walking the descriptors. It uses
        /// precomputed property names and emits all 13 members in descriptor order, with no naming
        /// policy or ignore conditions applied at write time.
        /// </summary>
        private void AttemptDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelmeTix.EngineProtocol.AttemptDto? value)
        {
            // A null AttemptDto becomes the JSON literal null, not an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member is written unconditionally, so default values such as 0 or false still
            // appear in the output.
            writer.WriteStartObject();
            writer.WriteNumber(PropName_Number, value.Number);
            // Utf8JsonWriter.WriteString writes JSON null when the string is null, so a null
            // Strategy appears as "Strategy": null on this path.
            writer.WriteString(PropName_Strategy, value.Strategy);
            writer.WriteNumber(PropName_Seed, value.Seed);
            // Utf8JsonWriter.WriteNumber throws ArgumentException for NaN or infinity, so a
            // non-finite Utilization, CutLengthMm or ElapsedMs aborts the whole write.
            writer.WriteNumber(PropName_Utilization, value.Utilization);
            writer.WriteNumber(PropName_Sheets, value.Sheets);
            writer.WriteNumber(PropName_Placed, value.Placed);
            writer.WriteNumber(PropName_CutLengthMm, value.CutLengthMm);
            writer.WriteNumber(PropName_Pierces, value.Pierces);
            // The name is written first and the list handler then writes only the value, because
            // WriteNumber has no overload that takes a list.
            writer.WritePropertyName(PropName_Score);
            // The list handler produces an array such as [0.5, 1.25] for the Score value.
            ListDoubleSerializeHandler(writer, value.Score);
            writer.WriteNumber(PropName_ElapsedMs, value.ElapsedMs);
            // The DateTime overload writes a round-trip ISO 8601 string, for example
            // 2020-01-02T03:04:05Z for a Utc value.
            writer.WriteString(PropName_TimestampUtc, value.TimestampUtc);
            writer.WriteBoolean(PropName_IsRecord, value.IsRecord);
            // As with Score, the name goes out first and the nested handler writes the value,
            // which may be null or a LayoutDto object.
            writer.WritePropertyName(PropName_Layout);
            LayoutDtoSerializeHandler(writer, value.Layout);
            // Closes the object opened at WriteStartObject; every early return happens before that
            // call, so start and end always pair up.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Cache behind the EngineMessage property; EngineMessage is one of the three types named
        /// in the JsonSerializable attributes on this class.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.EngineMessage> _EngineMessage;

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.EngineMessage> EngineMessage
        {
            // The first read fills the cache from Options.GetTypeInfo; a type registered under a
            // different info type makes the cast throw here.
            get => _EngineMessage ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.EngineProtocol.EngineMessage>)Options.GetTypeInfo(typeof(global::PelmeTix.EngineProtocol.EngineMessage));
        }
    }
}
#pragma warning restore
