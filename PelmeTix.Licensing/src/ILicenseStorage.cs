namespace PelmeTix.Licensing;

/// <summary>
/// Where the license data is persisted.
/// </summary>
public interface ILicenseStorage
{
    /// Return a non-null, possibly empty, <see cref="LicenseFile"/> on any error.
    LicenseFile Load();
    /// <summary>
    /// Persists the whole license file, replacing what was stored.
    /// </summary>
    void Save(LicenseFile file);
}
