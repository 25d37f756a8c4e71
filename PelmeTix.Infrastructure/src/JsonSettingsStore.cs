/*
 * Loads and saves AppSettings as indented JSON with enums written as names, going through private
 * DTOs that keep the on-disk shape apart from the domain records. Load returns defaults for a
 * missing file; on a parse or IO failure it logs a warning, renames the file to .broken and
 * returns defaults; a successful read is passed through HiddenOptions.Reset. Save writes a .tmp
 * file beside the target and moves it over, logging instead of throwing on IO failure. Nesting
 * settings and recent files are stored in their own DTO members, and reading them clamps or
 * replaces out-of-range values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelmeTix.Editor;

namespace PelmeTix.Infrastructure;

/// <summary>
/// Nastavení v JSON v uživatelském profilu. Nová verze aplikace přidává pole s výchozími
/// hodnotami (chybějící pole se přečtou jako default). Poškozený soubor se jen nahlásí
/// a použije se výchozí sada.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    /// <summary>
    /// Shared by Load and Save; with the string enum converter an enum name that no longer exists
    /// makes deserialization throw JsonException and end in the catch branch.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;
    private readonly IAppLog _log;

    public JsonSettingsStore(string path, IAppLog log)
    {
        _path = path;
        _log = log;
    }

    public AppSettings Load()
    {
        try
        {
            // A missing file is the normal first-run case and is not logged.
            if (!File.Exists(_path))
            {
                return AppSettings.Default;
            }

            var json = File.ReadAllText(_path);
            var dto = JsonSerializer.Deserialize<SettingsDto>(json, Options);
            // A file containing the JSON literal null deserializes to a null DTO and yields
            // defaults.
            return HiddenOptions.Reset(dto?.ToSettings() ?? AppSettings.Default);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.Warning("Nastavení nelze načíst (" + ex.Message + ") – použijí se výchozí hodnoty.");
            try
            {
                // Moving the bad file aside keeps it for inspection and stops it from failing
                // again on the next start; an older .broken is replaced, and a failed move is
                // ignored so defaults are still returned.
                File.Move(_path, _path + ".broken", overwrite: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return AppSettings.Default;
        }
    }

    public void Save(AppSettings settings)
    {
        // Atomicky: do .tmp, pak přejmenovat – kill mezi zápisem neznehodnotí nastavení.
        try
        {
            // The null-forgiving operator assumes the configured path has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(SettingsDto.From(settings), Options));
            // overwrite is required because the target normally exists; a .tmp left by an
            // interrupted save is simply overwritten by the next WriteAllText.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Nastavení nelze uložit.", ex);
        }
    }

    /// <summary>
    /// DTO drží kontrakt verzí oddělený od interní reprezentace.
    /// </summary>
    private sealed class NestingDto
    {
        /// <summary>
        /// Initializers supply values for properties absent from older files; StartAtFarSide,
        /// MaxAttempts and SeparateOrders fall to false or 0 rather than NestingSettings.Default,
        /// and the four flags below default to true.
        /// </summary>
        public Domain.NestingStrategy Strategy { get; set; } = Domain.NestingSettings.Default.Strategy;
        public Domain.NestingGravity Gravity { get; set; } = Domain.NestingSettings.Default.Gravity;
        public bool StartAtFarSide { get; set; }
        public int TimeLimitSeconds { get; set; } = Domain.NestingSettings.Default.TimeLimitSeconds;
        public int MaxAttempts { get; set; }
        public System.Collections.Generic.List<Domain.NestingCriterion> Criteria { get; set; } =
            new(Domain.NestingSettings.Default.Criteria);
        public int StagnationGenerations { get; set; } = Domain.NestingSettings.Default.StagnationGenerations;
        public double SimplifyToleranceMm { get; set; } = Domain.NestingSettings.Default.SimplifyToleranceMm;
        public int MaxHeuristicAngles { get; set; } = Domain.NestingSettings.Default.MaxHeuristicAngles;
        public bool KeepLockedPlacements { get; set; } = true;
        public bool PairParts { get; set; } = true;
        public bool PartInPart { get; set; } = true;
        public bool AutoMirror { get; set; } = true;
        public bool SeparateOrders { get; set; }

        public static NestingDto From(Domain.NestingSettings n) => new()
        {
            Strategy = n.Strategy,
            Gravity = n.Gravity,
            StartAtFarSide = n.StartAtFarSide,
            TimeLimitSeconds = n.TimeLimitSeconds,
            MaxAttempts = n.MaxAttempts,
            Criteria = new System.Collections.Generic.List<Domain.NestingCriterion>(n.Criteria),
            StagnationGenerations = n.StagnationGenerations,
            SimplifyToleranceMm = n.SimplifyToleranceMm,
            MaxHeuristicAngles = n.MaxHeuristicAngles,
            KeepLockedPlacements = n.KeepLockedPlacements,
            PairParts = n.PairParts,
            PartInPart = n.PartInPart,
            AutoMirror = n.AutoMirror,
            SeparateOrders = n.SeparateOrders,
        };

        /// <summary>
        /// Chybějící kritéria doplňíme z výchozího pořadí – nové kritérium se ke starým
        /// nastavením doplní samo (expanding fields).
        /// </summary>
        public Domain.NestingSettings ToSettings()
        {
            var d = Domain.NestingSettings.Default;
            // A null list counts as empty and Distinct keeps the first occurrence of each;
            // defaults missing from it are appended in default order, so saved [B, A, B] with
            // defaults [A, B, C] becomes [B, A, C].
            var criteria = (Criteria ?? new()).Distinct().ToList();
            foreach (var c in d.Criteria)
            {
                if (!criteria.Contains(c))
                {
                    criteria.Add(c);
                }
            }

            // Gravity read as an undefined number falls back to the default, TimeLimitSeconds
            // keeps -1 and above while -5 reverts, negative attempts or generations clamp to 0, a
            // negative tolerance or non-positive angle count reverts, and Strategy is taken
            // unchecked.
            return d with
            {
                Strategy = Strategy,
                Gravity = Enum.IsDefined(Gravity) ? Gravity : d.Gravity,
                StartAtFarSide = StartAtFarSide,
                TimeLimitSeconds = TimeLimitSeconds >= -1 ? TimeLimitSeconds : d.TimeLimitSeconds,
                MaxAttempts = Math.Max(0, MaxAttempts),
                Criteria = [.. criteria],
                StagnationGenerations = Math.Max(0, StagnationGenerations),
                SimplifyToleranceMm = SimplifyToleranceMm >= 0 ? SimplifyToleranceMm : d.SimplifyToleranceMm,
                MaxHeuristicAngles = MaxHeuristicAngles > 0 ? MaxHeuristicAngles : d.MaxHeuristicAngles,
                KeepLockedPlacements = KeepLockedPlacements,
                PairParts = PairParts,
                PartInPart = PartInPart,
                AutoMirror = AutoMirror,
                SeparateOrders = SeparateOrders,
            };
        }
    }

    private sealed class SettingsDto
    {
        /// <summary>
        /// Initializers make a file lacking any of these members read as defaults.
        /// </summary>
        public AppSettings Settings { get; set; } = AppSettings.Default;
        public NestingDto Nesting { get; set; } = new();
        public System.Collections.Generic.List<string> RecentFiles { get; set; } = [];

        /// <summary>
        /// The embedded AppSettings has Nesting and RecentFiles blanked so each is stored once, in
        /// its dedicated member; ToSettings puts them back.
        /// </summary>
        public static SettingsDto From(AppSettings s) => new()
        {
            Settings = s with
            {
                Nesting = Domain.NestingSettings.Default,
                RecentFiles = Array.Empty<string>(),
            },
            Nesting = NestingDto.From(s.Nesting),
            RecentFiles = [.. s.RecentFiles],
        };

        public AppSettings ToSettings()
        {
            // Explicit JSON nulls for any member fall back to defaults or empty values instead of
            // failing.
            var settings = Settings ?? AppSettings.Default;
            return settings with
            {
                Nesting = (Nesting ?? new NestingDto()).ToSettings(),
                RecentFiles = (RecentFiles ?? []).ToArray(),
            };
        }
    }
}
