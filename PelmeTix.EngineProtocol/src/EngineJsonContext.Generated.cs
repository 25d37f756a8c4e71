/*
 * Builds the System.Text.Json contracts and direct write routines for the violation record and for
 * the lists and the single map the engine protocol exchanges, as one part of the EngineJsonContext
 * partial class. Each public typed property asks Options for its contract on first use and keeps
 * the result in a backing field, so later reads skip the lookup. Each Create_ method builds a
 * collection contract, or takes the one its helper supplies, and records this context as its
 * origin. When writing, a list handler walks its items and passes each one to the element routine,
 * such as ViolationDtoSerializeHandler, which writes directly to a Utf8JsonWriter.
 * ViolationDtoPropInit describes the six violation properties with getters and setters, which
 * reading JSON back into objects needs.
 */
#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

namespace PelmeTix.EngineProtocol
{
    internal sealed partial class EngineJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns the six property descriptions for ViolationDto, in a fixed order that matches
        /// the order ViolationDtoSerializeHandler writes them. Each entry pairs typed getter and
        /// setter lambdas with the property's name and type. A null Converter in every entry means
        /// the converter for the property type comes from the options passed in.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViolationDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array size must equal the number of slots filled below. Adding a property means
            // raising this count and filling a new slot; otherwise the new index is out of range.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // Describes Kind, a string. Its getter and setter take an untyped object and cast it,
            // so they depend on being called with a ViolationDto instance.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // A null IgnoreCondition leaves the ignore rules to the options. A null
                // JsonPropertyName means no attribute renames the member, so its JSON name comes
                // from PropertyName and any naming policy. The attribute factory looks the
                // property up by reflection with an exact return type and no index parameters. The
                // value! in the setter only silences a nullability warning and stores whatever
                // value arrives.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.ViolationDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).Kind,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).Kind = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.ViolationDto).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Binds these values to the given options and produces the runtime property
            // description that fills slot 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // Marks Kind as not accepting null on read or write. The serializer enforces these
            // flags only when the options ask it to respect nullable annotations; otherwise a null
            // passes through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // Describes SheetIndex, an int. As a value type it needs no nullability flags, and
            // reading a JSON null into it fails rather than storing a default.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // The same settings as for Kind, apart from the type. The attribute lookup passes
                // typeof(int), so it matches only if the property's declared type is exactly int.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.ViolationDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).SheetIndex,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).SheetIndex = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SheetIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.ViolationDto).GetProperty("SheetIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Fills slot 1; the slots stay in declaration order so the contract lists properties
            // in the same order as the direct writer.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            // Describes PlacementId, a Guid, which JSON carries as a string and must parse as a
            // Guid when read back.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                // As a non-nullable value type, a JSON null for this member cannot be stored and
                // makes reading fail.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.ViolationDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).PlacementId,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).PlacementId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlacementId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.ViolationDto).GetProperty("PlacementId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Fills slot 2 with the PlacementId description.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Describes OtherPlacementId, a nullable Guid. A JSON null sets it to null, and a
            // string sets it to the parsed Guid.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
            {
                // Here value! changes nothing at runtime: a null Guid? is stored as null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.ViolationDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).OtherPlacementId,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).OtherPlacementId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OtherPlacementId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.ViolationDto).GetProperty("OtherPlacementId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Fills slot 3; no nullability flags are set because a Guid? already admits null.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Describes DistanceMm, a double. A null NumberHandling leaves it to the options
            // whether quoted numbers or named values such as NaN are read or written.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                // The getter and setter cast the object to ViolationDto like the others; the
                // attribute lookup passes typeof(double).
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.ViolationDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).DistanceMm,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).DistanceMm = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DistanceMm",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.ViolationDto).GetProperty("DistanceMm", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Fills slot 4 with the DistanceMm description.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Describes Message, a string, set up the same way as Kind.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // JsonPropertyName is null here too, so the JSON name derives from "Message" and
                // any naming policy in the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PelmeTix.EngineProtocol.ViolationDto),
                Converter = null,
                Getter = static obj => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).Message,
                Setter = static (obj, value) => ((global::PelmeTix.EngineProtocol.ViolationDto)obj).Message = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PelmeTix.EngineProtocol.ViolationDto).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Fills the last slot, index 5, so the array has no empty entries when returned.
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            // Like Kind, Message is marked non-nullable on both read and write, which takes effect
            // only when the options respect nullable annotations.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // The caller receives the array in slot order, and that order becomes the property
            // order of the ViolationDto contract.
            return properties;
        }

        /// <summary>
        /// Writes one ViolationDto as a JSON object with all six members, with no ignore rules,
        /// naming policy lookup or per-property converter lookup at write time.
        /// ListViolationDtoSerializeHandler calls it once for each list item.
        /// </summary>
        private void ViolationDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PelmeTix.EngineProtocol.ViolationDto? value)
        {
            // A null violation becomes a JSON null. This is also how a null item inside a List of
            // ViolationDto comes out, because the list handler passes items through unchecked.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members are written in a fixed order. For example, a violation with SheetIndex 2, no
            // other placement and DistanceMm 1.5 yields six members, with 2 second, a JSON null
            // fourth and 1.5 fifth.
            writer.WriteStartObject();
            // Writes under the name held in PropName_Kind. The nullability flags above are not
            // consulted here; a null Kind is written as a JSON null.
            writer.WriteString(PropName_Kind, value.Kind);
            // Writes SheetIndex as a plain JSON integer; an int always fits, so no range check is
            // needed.
            writer.WriteNumber(PropName_SheetIndex, value.SheetIndex);
            // Writer overloads for Guid write the 36-character hyphenated string form.
            writer.WriteString(PropName_PlacementId, value.PlacementId);
            // The writer has no direct overload for a nullable Guid. So the name is written first,
            // and the value goes through the serializer with the NullableGuid contract.
            writer.WritePropertyName(PropName_OtherPlacementId);
            // Writes either a JSON null or the Guid string. OtherPlacementId is never left out,
            // even when it has no value.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.OtherPlacementId, NullableGuid);
            // Writes DistanceMm directly, bypassing any NumberHandling options. A NaN or infinite
            // value makes the writer throw, since JSON cannot hold it.
            writer.WriteNumber(PropName_DistanceMm, value.DistanceMm);
            // Message is written like Kind; a null string becomes a JSON null.
            writer.WriteString(PropName_Message, value.Message);
            // Closes the object. Every WriteStartObject must be matched here, or the writer's
            // state is left invalid for the next item.
            writer.WriteEndObject();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.Dictionary{global::System.Guid,int}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.Guid, int>> DictionaryGuidInt32 => _DictionaryGuidInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.Guid, int>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<global::System.Guid, int>));

        /// <summary>
        /// Builds the contract for a map from Guid to int. When the helper supplies a contract
        /// through its out parameter, that one is used unchanged; otherwise a default dictionary
        /// contract is built here.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.Guid, int>> Create_DictionaryGuidInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Only a false result leads to the default construction below; on true the helper's
            // jsonTypeInfo is kept, and only its resolver is set.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<global::System.Guid, int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<global::System.Guid, int>> jsonTypeInfo))
            {
                // Describes how to create the map. No direct write routine is given, so writing
                // goes through the dictionary converter from the options.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<global::System.Guid, int>>
                {
                    // Reading starts from an empty map, and each JSON member is added to it. With
                    // the default converter, each key must parse as a Guid and each value as an
                    // int.
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<global::System.Guid, int>(),
                    SerializeHandler = null
                };

                // Creates the dictionary contract with Guid keys and int values. Guid keys are
                // written as JSON property names in their string form, for example a map with one
                // entry holding 3 writes one member whose value is 3.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<global::System.Guid, int>, global::System.Guid, int>(options, objectInfo);
                // A null NumberHandling on the type means the options' number handling applies to
                // the int values.
                jsonTypeInfo.NumberHandling = null;
            }
            // Records this context as the resolver that produced the contract, on both the helper
            // path and the default path.
            jsonTypeInfo.OriginatingResolver = this;
            // Returns the contract; caching happens in the DictionaryGuidInt32 property, not here.
            return jsonTypeInfo;
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{double}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> ListDouble => _ListDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<double>));

        /// <summary>
        /// Builds the contract for a list of doubles, with ListDoubleSerializeHandler as its direct
        /// writer unless the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> Create_ListDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            // On a true result the helper's contract is kept as is, and the direct writer below is
            // not attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<double>> jsonTypeInfo))
            {
                // Pairs an empty-list factory for reading with the direct write routine for
                // writing.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<double>>
                {
                    // Reading fills a new empty list with one number per JSON array item.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<double>(),
                    SerializeHandler = ListDoubleSerializeHandler
                };

                // Creates the list contract with double as the element type; element reading uses
                // the double converter from the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<double>, double>(options, objectInfo);
                // Leaves number handling to the options for this list type.
                jsonTypeInfo.NumberHandling = null;
            }
            // Ties the contract to this context whichever branch produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of doubles as a JSON array of numbers. A null list becomes a JSON null,
        /// and an empty list becomes [].
        /// </summary>
        private void ListDoubleSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<double>? value)
        {
            // The null check runs before any array token, so a null list never leaves a
            // half-written array.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the array; the loop writes items in list order.
            writer.WriteStartArray();
            // Walks the list by index up to Count. For example, a list holding 1 and 2.5 writes
            // [1,2.5].
            for (int i = 0; i < value.Count; i++)
            {
                // Each item is written as a raw number. As with DistanceMm, a NaN or infinite item
                // makes the writer throw.
                writer.WriteNumberValue(value[i]);
            }

            // Closes the array opened above.
            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::PelmeTix.EngineProtocol.AttemptDto}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>> ListAttemptDto => _ListAttemptDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>));

        /// <summary>
        /// Builds the contract for a list of AttemptDto, using ListAttemptDtoSerializeHandler
        /// unless the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>> Create_ListAttemptDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>>
                {
                    // Reading starts from an empty list and adds each AttemptDto read from the
                    // array.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>(),
                    SerializeHandler = ListAttemptDtoSerializeHandler
                };

                // The element contract for AttemptDto is resolved through the options, so reading
                // each item uses that type's own description.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>, global::PelmeTix.EngineProtocol.AttemptDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // Marks this context as the origin of the list contract.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of AttemptDto by delegating each item to AttemptDtoSerializeHandler. A
        /// null list becomes a JSON null.
        /// </summary>
        private void ListAttemptDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.AttemptDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            // Items are written in index order; an empty list yields [] and no call to the item
            // routine.
            for (int i = 0; i < value.Count; i++)
            {
                // The item routine handles a null item itself, so the list passes items without
                // checking them.
                AttemptDtoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::PelmeTix.EngineProtocol.PhaseDto}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>> ListPhaseDto => _ListPhaseDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>));

        /// <summary>
        /// Builds the contract for a list of PhaseDto, using ListPhaseDtoSerializeHandler unless
        /// the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>> Create_ListPhaseDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>(),
                    SerializeHandler = ListPhaseDtoSerializeHandler
                };

                // Creates the list contract with PhaseDto as the element type. Reading each item
                // uses the PhaseDto contract from the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>, global::PelmeTix.EngineProtocol.PhaseDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of PhaseDto as a JSON array, passing each item to
        /// PhaseDtoSerializeHandler. A null list becomes a JSON null.
        /// </summary>
        private void ListPhaseDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PhaseDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // For example, a list of three phases produces an array of three values, in list
                // order.
                PhaseDtoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::PelmeTix.EngineProtocol.PlacementDto}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>> ListPlacementDto => _ListPlacementDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>));

        /// <summary>
        /// Builds the contract for a list of PlacementDto, using ListPlacementDtoSerializeHandler
        /// unless the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>> Create_ListPlacementDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>(),
                    SerializeHandler = ListPlacementDtoSerializeHandler
                };

                // The element type given here must match the list's item type, so that reading
                // builds PlacementDto items.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>, global::PelmeTix.EngineProtocol.PlacementDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of PlacementDto as a JSON array; each item goes through
        /// PlacementDtoSerializeHandler.
        /// </summary>
        private void ListPlacementDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.PlacementDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Item order in the array follows list index order, which readers can use to match
                // items by position.
                PlacementDtoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::PelmeTix.EngineProtocol.SheetLayoutDto}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>> ListSheetLayoutDto => _ListSheetLayoutDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>));

        /// <summary>
        /// Builds the contract for a list of SheetLayoutDto, using
        /// ListSheetLayoutDtoSerializeHandler unless the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>> Create_ListSheetLayoutDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>(),
                    SerializeHandler = ListSheetLayoutDtoSerializeHandler
                };

                // Creates the list contract with SheetLayoutDto as the element type; reading adds
                // each parsed item to a new empty list.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>, global::PelmeTix.EngineProtocol.SheetLayoutDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of SheetLayoutDto as a JSON array, with each item written by
        /// SheetLayoutDtoSerializeHandler, and a null list written as a JSON null.
        /// </summary>
        private void ListSheetLayoutDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetLayoutDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each item routine writes a complete value, so the array stays well formed
                // between items.
                SheetLayoutDtoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::PelmeTix.EngineProtocol.SheetMetricsDto}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>> ListSheetMetricsDto => _ListSheetMetricsDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>));

        /// <summary>
        /// Builds the contract for a list of SheetMetricsDto, using
        /// ListSheetMetricsDtoSerializeHandler unless the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>> Create_ListSheetMetricsDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>(),
                    SerializeHandler = ListSheetMetricsDtoSerializeHandler
                };

                // Creates the list contract with SheetMetricsDto as the element type, with number
                // handling left to the options just below.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>, global::PelmeTix.EngineProtocol.SheetMetricsDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of SheetMetricsDto as a JSON array, passing each item to
        /// SheetMetricsDtoSerializeHandler.
        /// </summary>
        private void ListSheetMetricsDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.SheetMetricsDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Writing two items produces an array of two values, in list order.
                SheetMetricsDtoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::PelmeTix.EngineProtocol.ViolationDto}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>> ListViolationDto => _ListViolationDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>));

        /// <summary>
        /// Builds the contract for a list of ViolationDto, using ListViolationDtoSerializeHandler
        /// unless the helper supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>> Create_ListViolationDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>(),
                    SerializeHandler = ListViolationDtoSerializeHandler
                };

                // Creates the list contract with ViolationDto as the element type. Reading each
                // item uses the property descriptions from ViolationDtoPropInit through the
                // options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>, global::PelmeTix.EngineProtocol.ViolationDto>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of violations as a JSON array of objects, each one in the fixed six-member
        /// layout of ViolationDtoSerializeHandler.
        /// </summary>
        private void ListViolationDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::PelmeTix.EngineProtocol.ViolationDto>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // A null item is written as a JSON null inside the array, because the item routine
                // checks for null itself.
                ViolationDtoSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// The cached <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for
        /// <see cref="global::System.Collections.Generic.List{global::System.Guid}"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid>> ListGuid => _ListGuid ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::System.Guid>));

        /// <summary>
        /// Builds the contract for a list of Guid, using ListGuidSerializeHandler unless the helper
        /// supplies a contract.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid>> Create_ListGuid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::System.Guid>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::System.Guid>> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::System.Guid>>
                {
                    // Reading fills a new empty list, and each array item must be a string that
                    // parses as a Guid.
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::System.Guid>(),
                    SerializeHandler = ListGuidSerializeHandler
                };

                // Creates the list contract with Guid as the element type; Guid items are read
                // with the options' Guid converter.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::System.Guid>, global::System.Guid>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a list of Guid as a JSON array of strings. A null list becomes a JSON null, and
        /// an empty list becomes [].
        /// </summary>
        private void ListGuidSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::System.Guid>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                // Each Guid is written as its hyphenated string form. For example, a list of two
                // identifiers writes an array of two 36-character strings.
                writer.WriteStringValue(value[i]);
            }

            // Closes the array; no separators are written by hand, because the writer inserts
            // commas between values.
            writer.WriteEndArray();
        }
    }
}
#pragma warning restore CS0612, CS0618
