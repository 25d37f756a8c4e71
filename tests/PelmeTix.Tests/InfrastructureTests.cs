/*
 * Checks that what the app writes to disk opens again: a project saved three ways (through
 * ProjectFileService, as the autosave and as a crash rescue copy) loads back with the same part
 * and placement. It also checks that a JSON settings store round-trips its values, and that an
 * unreadable settings file is renamed with a ".broken" suffix while Load returns
 * AppSettings.Default. Last, it checks that FileLog writes levelled lines and exception text to a
 * file named by the current date, and that it prunes older log files to a count.
 */
using PelmeTix.Domain;
using PelmeTix.Editor;
using PelmeTix.Infrastructure;
using PelmeTix.Persistence;

namespace PelmeTix.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task AutosaveAndCrashCopyOpenAgain()
    {
        // AppPaths derives the autosave, crash and settings locations from the root it is given.
        var paths = new AppPaths(TestData.TempDir());
        var (state, part) = TestData.OnePart(100, 50, 2);
        state = TestData.WithSheet(state, Placement.Create(part.Id, 20, 20));
        var files = new ProjectFileService(NullLog.Instance);

        // A project saved under the name the Save dialog offers, and the autosave as MainViewModel.Autosave writes it.
        var saved = Path.Combine(TestData.TempDir(), "zakazka" + ProjectSerializer.Extension);
        await files.SaveAsync(state, saved);
        Directory.CreateDirectory(paths.AutosaveDirectory);
        var autosave = Path.Combine(paths.AutosaveDirectory, "autosave" + ProjectSerializer.Extension);
        ProjectSerializer.Save(state, autosave, true);
        // WriteRescueCopy returns the path of the copy it wrote, which must lie inside the crash
        // directory.
        var rescue = CrashHandler.WriteRescueCopy(state, paths.CrashDirectory, NullLog.Instance);

        Assert.StartsWith(paths.CrashDirectory, rescue);
        // All three copies must pass IsProjectFile and load with the single part's id and the
        // placement's X of 20.
        foreach (var path in new[] { saved, autosave, rescue! })
        {
            // OpenFilesAsync opens only what IsProjectFile knows.
            Assert.True(ProjectSerializer.IsProjectFile(path), path);
            var loaded = await files.LoadAsync(path);
            Assert.Equal(part.Id, Assert.Single(loaded.Parts).Id);
            Assert.Equal(20, Assert.Single(loaded.Layout.Sheets[0].Placements).X);
        }
        // With no state to rescue, WriteRescueCopy returns null instead of a path.
        Assert.Null(CrashHandler.WriteRescueCopy(null, paths.CrashDirectory, NullLog.Instance));
    }

    [Fact]
    public void SettingsAreSavedAndLoaded_ABrokenFileIsKeptAside()
    {
        var file = new AppPaths(TestData.TempDir()).SettingsFile;
        var store = new JsonSettingsStore(file, NullLog.Instance);
        var settings = AppSettings.Default with
        {
            Language = "cs",
            Units = UnitSystem.Inches,
            RecentFiles = ["a.telrovik"],
            Nesting = NestingSettings.Default with { TimeLimitSeconds = 77 },
            // Properties that stood on a doc-comment line.
            AutoUpdates = false,
            LastImportFolder = "/drawings",
            ExportLxds = false,
            SkeletonCutCount = 7,
            SkeletonCutDirection = SkeletonCutDirection.Along,
            Theme = ColorTheme.Dark,
        };

        store.Save(settings);
        // Load reads the file that Save just wrote, so every value set above must come back
        // unchanged.
        var loaded = store.Load();

        Assert.Equal(("cs", UnitSystem.Inches, 77), (loaded.Language, loaded.Units, loaded.Nesting.TimeLimitSeconds));
        Assert.Equal(["a.telrovik"], loaded.RecentFiles);
        Assert.Equal((false, "/drawings", false, 7, SkeletonCutDirection.Along, ColorTheme.Dark),
            (loaded.AutoUpdates, loaded.LastImportFolder, loaded.ExportLxds, loaded.SkeletonCutCount, loaded.SkeletonCutDirection, loaded.Theme));
        // The defaults of the properties that were hidden are those of their lines.
        Assert.Equal((true, true, 3, SkeletonCutDirection.Both),
            (AppSettings.Default.AutoUpdates, AppSettings.Default.ExportLxds, AppSettings.Default.SkeletonCutCount, AppSettings.Default.SkeletonCutDirection));

        // A truncated JSON document cannot be parsed.
        File.WriteAllText(file, "{ \"Settings\": [");
        // Load returns the very AppSettings.Default instance and moves the broken file aside,
        // keeping its exact content.
        Assert.Same(AppSettings.Default, store.Load());
        Assert.False(File.Exists(file));
        Assert.Equal("{ \"Settings\": [", File.ReadAllText(file + ".broken"));
    }

    [Fact]
    public void LogWritesLevelsAndTheExceptionToTodaysFile()
    {
        var dir = TestData.TempDir();
        // Two older log files exist before the log starts; with keepFiles set to 1, only the newer
        // one may remain beside today's file.
        File.WriteAllText(Path.Combine(dir, "pelmetix-20000101.log"), "");
        File.WriteAllText(Path.Combine(dir, "pelmetix-20000102.log"), "");
        var log = new FileLog(dir, keepFiles: 1);
        log.Info("start");
        log.Error("pád", new InvalidOperationException("boom"));

        Assert.Equal(Path.Combine(dir, $"pelmetix-{DateTime.Now:yyyyMMdd}.log"), log.CurrentFile);
        var lines = File.ReadAllLines(log.CurrentFile);
        Assert.EndsWith("] start", lines[0]);
        Assert.Contains("[INF]", lines[0]);
        // Error writes its message on one line and the exception on the next, starting with the
        // exception's type name and message.
        Assert.Contains("[ERR]", lines[1]);
        Assert.EndsWith("] pád", lines[1]);
        Assert.StartsWith("System.InvalidOperationException: boom", lines[2]);
        // Rotation kept only the newest of the older files.
        Assert.Equal(["pelmetix-20000102.log", Path.GetFileName(log.CurrentFile)],
            Directory.GetFiles(dir).Select(Path.GetFileName).Order());
    }
}
