/*
 * Contract that loads an AppSettings object and saves one back.
 */
namespace PelmeTix.Editor;

public interface ISettingsStore
{
    AppSettings Load();

    void Save(AppSettings settings);
}
