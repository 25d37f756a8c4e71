/*
 * Turns license state into text for the license settings pane. Headline, Explanation and
 * TitleSuffix branch on LicenseStatus.Mode, Type maps a license type string, and Error maps a
 * LicenseResult error code. Every message goes through L.T, and values such as TrialDaysLeft are
 * passed as format arguments. Each switch ends in a catch-all arm, so an unlisted mode or code
 * still yields text.
 */
using PelmeTix.Licensing;

namespace PelmeTix.App;

/// <summary>
/// Mode/error texts for the license settings pane.
/// </summary>
public static class LicenseTexts
{
    /// <summary>
    /// The default arm covers every mode not named here, including ones other than the listed
    /// expired and suspended states, and asks for online verification.
    /// </summary>
    public static string Headline(LicenseStatus s) => s.Mode switch
    {
        LicenseMode.Licensed => L.T("Licence je aktivní."),
        LicenseMode.Trial => L.T("Zkušební verze – zbývá dní: {0}.", s.TrialDaysLeft),
        LicenseMode.TrialExpired => L.T("Zkušební doba skončila."),
        LicenseMode.Expired => L.T("Platnost licence skončila."),
        LicenseMode.Suspended => L.T("Licence je pozastavená nebo zrušená. Kontaktujte prosím podporu."),
        _ => L.T("Licenci je potřeba ověřit online – připojte počítač k internetu a klikněte na Ověřit online."),
    };

    /// <summary>
    /// Only Licensed and Trial get their own result; every other mode, expired or suspended alike,
    /// shares the default message.
    /// </summary>
    public static string Explanation(LicenseStatus s) => s.Mode switch
    {
        LicenseMode.Licensed => "",
        LicenseMode.Trial => L.T("Všechny funkce včetně exportu jsou dostupné. Pro další používání aktivujte licenční klíč."),
        _ => L.T("Program funguje dál, ale export DXF, protokoly a CSV vyžadují platnou licenci."),
    };

    /// <summary>
    /// Non-empty suffixes start with a space so they can follow a title directly; Licensed yields
    /// an empty string.
    /// </summary>
    public static string TitleSuffix(LicenseStatus s) => s.Mode switch
    {
        LicenseMode.Licensed => "",
        LicenseMode.Trial => " " + L.T("[zkušební verze, zbývá dní: {0}]", s.TrialDaysLeft),
        _ => " " + L.T("[bez platné licence]"),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so an unknown or differently cased value such as
    /// "Yearly" comes back unchanged.
    /// </summary>
    public static string Type(string type) => type switch
    {
        "trial" => L.T("zkušební"),
        "monthly" => L.T("měsíční"),
        "yearly" => L.T("roční"),
        "perpetual" => L.T("trvalá"),
        _ => type,
    };

    /// <summary>
    /// "revoked" and "suspended" share one message. The default arm shows r.Message, then the raw
    /// ErrorCode, then "?", so a null code with no message still produces a line.
    /// </summary>
    public static string Error(LicenseResult r) => r.ErrorCode switch
    {
        "invalid_key" => L.T("Licenční klíč nebyl nalezen. Zkontrolujte ho (formát XXXXX-XXXXX-XXXXX-XXXXX-XXXXX)."),
        "device_limit" => L.T("Licence je už aktivní na maximálním počtu počítačů. Uvolněte jiný počítač – v programu na něm nebo ve svém účtu na webu."),
        "expired" => L.T("Platnost licence skončila."),
        "revoked" or "suspended" => L.T("Licence je pozastavená nebo zrušená. Kontaktujte prosím podporu."),
        "not_started" => L.T("Platnost licence ještě nezačala."),
        "not_activated" => L.T("Tento počítač už není pro licenci aktivovaný. Aktivujte klíč znovu."),
        "device_locked" => L.T("Licence je vázaná na tento počítač; přesun na jiný zařídí podpora."),
        "network" => L.T("Licenční server není dostupný. Zkontrolujte připojení k internetu a zkuste to znovu."),
        "invalid_signature" => L.T("Odpověď serveru nemá platný podpis. Zkontrolujte adresu licenčního serveru."),
        _ => L.T("Licenční server vrátil chybu: {0}", r.Message ?? r.ErrorCode ?? "?"),
    };
}
