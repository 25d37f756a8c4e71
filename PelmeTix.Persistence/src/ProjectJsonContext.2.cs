/*
 * Describes to System.Text.Json how to read and write OutlineDto and PartDto through prebuilt
 * accessors rather than by finding members at run time. For OutlineDto it declares three property
 * descriptors with typed getters and setters, plus a handler that writes the object directly. For
 * PartDto it exposes a cached type info that Options resolves, and Create_PartDto builds the
 * object description behind it. The PropName_ fields and the ContourDto and list write handlers
 * come from elsewhere in the partial class.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using System.Text.Json.Serialization;
using PelmeTix.Persistence;
using Metadata = System.Text.Json.Serialization.Metadata;

namespace PelmeTix.Persistence;

internal sealed partial class ProjectJsonContext : JsonSerializerContext, Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds descriptors for ToleranceMm, Outer and Holes in that order. The order matters because
    /// the nullability flags below pick entries by array index.
    /// </summary>
    private static Metadata.JsonPropertyInfo[] OutlineDtoPropInit(JsonSerializerOptions options)
    {
        Metadata.JsonPropertyInfo[] properties =
        [
            Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, new Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OutlineDto),
                Converter = null,
                Getter = static obj => ((OutlineDto)obj).ToleranceMm,
                Setter = static (obj, value) => ((OutlineDto)obj).ToleranceMm = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ToleranceMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OutlineDto).GetProperty("ToleranceMm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), [], null),
            }),
            Metadata.JsonMetadataServices.CreatePropertyInfo<global::PelmeTix.Persistence.ContourDto>(options, new Metadata.JsonPropertyInfoValues<global::PelmeTix.Persistence.ContourDto>
            {
                // Converter is null and JsonPropertyName is not set, so Outer uses the default
                // ContourDto handling, and its JSON name follows the CLR name and any naming
                // policy in the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OutlineDto),
                Converter = null,
                Getter = static obj => ((OutlineDto)obj).Outer,
                Setter = static (obj, value) => ((OutlineDto)obj).Outer = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Outer",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OutlineDto).GetProperty("Outer", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::PelmeTix.Persistence.ContourDto), [], null),
            }),
            Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<global::PelmeTix.Persistence.ContourDto>>(options, new Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::PelmeTix.Persistence.ContourDto>>
            {
                // Holes has a setter, so under the default replace behaviour, reading a document
                // assigns a new list rather than adding to an existing one.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(OutlineDto),
                Converter = null,
                Getter = static obj => ((OutlineDto)obj).Holes,
                Setter = static (obj, value) => ((OutlineDto)obj).Holes = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Holes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(OutlineDto).GetProperty("Holes", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.List<global::PelmeTix.Persistence.ContourDto>), [], null),
            }),
        ];
        // Indexes 1 and 2 are Outer and Holes. Marking them non-nullable for get and set lets the
        // serializer's nullable-annotation checks reject a null contour or list when the options
        // turn those checks on.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        return properties;
    }
    
    private void OutlineDtoSerializeHandler(Utf8JsonWriter writer, OutlineDto? value)
    {
        // A null OutlineDto is written as a JSON null literal, and no object braces are emitted.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        // Properties are always written in this fixed order, tolerance, outer contour, then holes,
        // using the precomputed encoded names instead of applying a naming policy per call.
        writer.WriteNumber(PropName_toleranceMm, value.ToleranceMm);
        writer.WritePropertyName(PropName_outer);
        ContourDtoSerializeHandler(writer, value.Outer);
        writer.WritePropertyName(PropName_holes);
        ListContourDtoSerializeHandler(writer, value.Holes);
        writer.WriteEndObject();
    }

    public Metadata.JsonTypeInfo<PartDto> PartDto
    {
        // The first read resolves the type info through Options and stores it in _PartDto. Later
        // reads return that stored instance without another lookup.
        get => _PartDto ??= (Metadata.JsonTypeInfo<PartDto>)Options.GetTypeInfo(typeof(PartDto))!;
    }
    
    private Metadata.JsonTypeInfo<PartDto> Create_PartDto(JsonSerializerOptions options)
    {
        // If the options supply a custom converter for PartDto at run time, its type info is used
        // and the object description below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<PartDto>(options, out Metadata.JsonTypeInfo<PartDto> jsonTypeInfo))
        {
            // PartDto is created through its parameterless constructor and filled property by
            // property. PartDtoPropInit supplies the property list only when it is needed, and
            // PartDtoSerializeHandler gives the direct write path.
            var objectInfo = new Metadata.JsonObjectInfoValues<PartDto>
            {
                ObjectCreator = static () => new PartDto(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PartDtoPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory =  static () => typeof(PartDto).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = PartDtoSerializeHandler,
            };
            jsonTypeInfo = Metadata.JsonMetadataServices.CreateObjectInfo<PartDto>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }
        // This runs on both branches, so the returned info records this context as its source
        // whichever way it was built.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
