namespace PelmeTix.Persistence;

partial class ProjectJsonContext
{
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] NestingDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[17];

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).Strategy,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).Strategy = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Strategy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("Strategy", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).Gravity,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).Gravity = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Gravity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("Gravity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).StartAtFarSide,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).StartAtFarSide = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StartAtFarSide",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("StartAtFarSide", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).TimeLimitSeconds,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).TimeLimitSeconds = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "TimeLimitSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("TimeLimitSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).MaxAttempts,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).MaxAttempts = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MaxAttempts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("MaxAttempts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).Criteria,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).Criteria = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Criteria",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("Criteria", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.Dictionary<string, double>>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.Dictionary<string, double>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).CriterionWeights,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).CriterionWeights = value!,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "CriterionWeights",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("CriterionWeights", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.Dictionary<string, double>), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).StagnationGenerations,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).StagnationGenerations = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "StagnationGenerations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("StagnationGenerations", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).Seed,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).Seed = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Seed",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("Seed", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).MaxThreads,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).MaxThreads = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MaxThreads",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("MaxThreads", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).SimplifyToleranceMm,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).SimplifyToleranceMm = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SimplifyToleranceMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("SimplifyToleranceMm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).MaxHeuristicAngles,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).MaxHeuristicAngles = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "MaxHeuristicAngles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("MaxHeuristicAngles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).KeepLockedPlacements,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).KeepLockedPlacements = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "KeepLockedPlacements",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("KeepLockedPlacements", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).PairParts,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).PairParts = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "PairParts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("PairParts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).PartInPart,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).PartInPart = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "PartInPart",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("PartInPart", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).AutoMirror,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).AutoMirror = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "AutoMirror",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("AutoMirror", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.Persistence.NestingDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.Persistence.NestingDto)obj).SeparateOrders,
                Setter = static (obj, value) => ((global::PelmeTix.Persistence.NestingDto)obj).SeparateOrders = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SeparateOrders",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.NestingDto).GetProperty("SeparateOrders", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });

        return properties;
    }

    private void NestingDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelmeTix.Persistence.NestingDto? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteString(PropName_strategy, value.Strategy);
        writer.WriteString(PropName_gravity, value.Gravity);
        writer.WriteBoolean(PropName_startAtFarSide, value.StartAtFarSide);
        writer.WriteNumber(PropName_timeLimitSeconds, value.TimeLimitSeconds);
        writer.WriteNumber(PropName_maxAttempts, value.MaxAttempts);
        writer.WritePropertyName(PropName_criteria);
        this.ListStringSerializeHandler(writer, value.Criteria);
        writer.WritePropertyName(PropName_criterionWeights);
        this.DictionaryStringDoubleSerializeHandler(writer, value.CriterionWeights);
        writer.WriteNumber(PropName_stagnationGenerations, value.StagnationGenerations);
        writer.WriteNumber(PropName_seed, value.Seed);
        writer.WriteNumber(PropName_maxThreads, value.MaxThreads);
        writer.WriteNumber(PropName_simplifyToleranceMm, value.SimplifyToleranceMm);
        writer.WriteNumber(PropName_maxHeuristicAngles, value.MaxHeuristicAngles);
        writer.WriteBoolean(PropName_keepLockedPlacements, value.KeepLockedPlacements);
        writer.WriteBoolean(PropName_pairParts, value.PairParts);
        writer.WriteBoolean(PropName_partInPart, value.PartInPart);
        writer.WriteBoolean(PropName_autoMirror, value.AutoMirror);
        writer.WriteBoolean(PropName_separateOrders, value.SeparateOrders);
        writer.WriteEndObject();
    }

    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.Persistence.OutlineDto> OutlineDto
    {
        get => this._OutlineDto ?? (this._OutlineDto = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.Persistence.OutlineDto>)this.Options.GetTypeInfo(typeof(global::PelmeTix.Persistence.OutlineDto)));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.Persistence.OutlineDto> Create_OutlineDto(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::PelmeTix.Persistence.OutlineDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::PelmeTix.Persistence.OutlineDto> jsonTypeInfo ))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelmeTix.Persistence.OutlineDto> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::PelmeTix.Persistence.OutlineDto>()
            {
                ObjectCreator = () => new global::PelmeTix.Persistence.OutlineDto(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => OutlineDtoPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::PelmeTix.Persistence.OutlineDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = this.OutlineDtoSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::PelmeTix.Persistence.OutlineDto>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
