/*
 * Loads and saves the sheet warehouse as versioned JSON. Domain items are mapped to and from DTOs,
 * with stock conversion delegated to ProjectSerializer. Load and Save wrap the stream-level Read
 * and Write with file handling. Read and I/O failures surface as ProjectFormatException with a
 * localized message and the original exception as inner.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using PelmeTix.Domain;
using PelmeTix.Geometry;
using PelmeTix.Localization;

namespace PelmeTix.Persistence;

public static class WarehouseSerializer
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A missing file is not an error: it yields an empty warehouse, so a first run starts with no
    /// stock.
    /// </summary>
    public static SheetWarehouse Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (!File.Exists(path)) return SheetWarehouse.Empty;

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Read(stream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ProjectFormatException(L.T("Sklad plechů nelze načíst: {0}", ex.Message), ex);
        }
    }

    public static SheetWarehouse Read(Stream stream)
    {
        WarehouseDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<WarehouseDto>(stream, ProjectJsonContext.Default.WarehouseDto);
        }
        catch (JsonException ex)
        {
            throw new ProjectFormatException(L.T("Data skladu plechů jsou poškozená: {0}", ex.Message), ex);
        }

        // A JSON document that is just the literal null deserializes to null and is treated as an
        // empty warehouse.
        if (dto is null) return SheetWarehouse.Empty;
        // Only files from a newer schema are rejected. For example, version 2 against current 1
        // throws, while version 1 or lower is read as is.
        if (dto.SchemaVersion > CurrentSchemaVersion)
            throw new ProjectFormatException(
                L.T("Sklad plechů byl uložen novější verzí programu (schéma {0}, podporováno {1}).", dto.SchemaVersion, CurrentSchemaVersion));

        try
        {
            // Negative quantities are clamped, so -3 becomes 0. Null location or note become empty
            // strings. Stock conversion errors are rewrapped below with the same corrupted-data
            // message.
            var items = dto.Items.Select(i => new WarehouseItem
            {
                Id = i.Id,
                Stock = ProjectSerializer.StockFromDto(i.Stock),
                Quantity = Math.Max(0, i.Quantity),
                Location = i.Location ?? string.Empty,
                Note = i.Note ?? string.Empty,
                AddedUtc = i.AddedUtc
            }).ToImmutableList();
            return new SheetWarehouse { Items = items };
        }
        catch (Exception ex) when (ex is GeometryException or ProjectFormatException)
        {
            throw new ProjectFormatException(L.T("Data skladu plechů jsou poškozená: {0}", ex.Message), ex);
        }
    }

    public static void Write(SheetWarehouse warehouse, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(warehouse);
        // The stored schema version is always the current one, and SavedUtc records the moment of
        // writing.
        var dto = new WarehouseDto
        {
            SchemaVersion = CurrentSchemaVersion,
            SavedUtc = DateTime.UtcNow,
            Items = warehouse.Items.Select(i => new WarehouseItemDto
            {
                Id = i.Id,
                Stock = ProjectSerializer.StockToDto(i.Stock),
                Quantity = i.Quantity,
                Location = i.Location,
                Note = i.Note,
                AddedUtc = i.AddedUtc
            }).ToList()
        };
        JsonSerializer.Serialize(stream, dto, ProjectJsonContext.Default.WarehouseDto);
    }

    public static void Save(SheetWarehouse warehouse, string path)
    {
        ArgumentNullException.ThrowIfNull(warehouse);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var fullPath = Path.GetFullPath(path);
        // Serialization targets a sibling .tmp file, so a failure while writing leaves the
        // existing warehouse file unchanged.
        var tempPath = fullPath + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                Write(warehouse, stream);

            // The previous file is kept as .bak before being replaced by the temp file.
            if (File.Exists(fullPath))
                File.Copy(fullPath, fullPath + ".bak", overwrite: true);

            File.Move(tempPath, fullPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Temp-file cleanup failures are ignored so the original I/O error is the one
            // reported.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw new ProjectFormatException(L.T("Sklad plechů nelze uložit do {0}: {1}", fullPath, ex.Message), ex);
        }
    }
}
