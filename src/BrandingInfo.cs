/*
 * Holds build-time branding values: three edition flags, all false, plus names, a header, a
 * storage key and a launch-agent identifier, with interface text exposed as read-only properties.
 */
namespace PrireTra.Desktop;

public static class BrandingInfo
{
    /// <summary>
    /// Const bools let checks on them fold at compile time, and other assemblies embed these values
    /// when they compile.
    /// </summary>
    public const bool IsTsInfoEdition = false;
    public const bool IsFoaEdition = false;
    public const bool IsAutomotiveEdition = false;
    public const string AppName = "PrireTra";
    public const string AppHeader = "PrireTra · 1.0.30";
    public const string DesktopName = "PrireTra Desktop";
    public const string HdName = "PELROBEX HD";
    public const string SmartLineName = "PELROBEX SmartLine";
    public const string StorageKey = "PrireTra";
    public const string MacLaunchAgent = "example.telephony.voice";

    /// <summary>
    /// These are properties, not constants, so callers read them at run time rather than embedding
    /// them.
    /// </summary>
    public static string SecureCallText => "Ligação segura PrireTra";
    public static string VoiceButtonSubtitle => "Voz segura · PELROBEX HD";
    public static string QualityTitle => "Qualidade PELROBEX HD";
    public static string ActivationSubtitle => "Ativação segura PrireTra";
    public static string SettingsFooter => "PrireTra 1.0.30 · SmartLine";
}
