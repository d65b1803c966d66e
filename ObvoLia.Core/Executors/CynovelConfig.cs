namespace ObvoLia.Core.Executors;

/// <summary>
/// The Cynovel build of Fortnite keeps its settings in the same GameUserSettings.ini. Its
/// competitive keys are written like any ini tweak: backup first, each key journaled under
/// <see cref="JournalKey"/> with its prior value, so revert restores them.
/// </summary>
public static class CynovelConfig
{
    public const string JournalKey = "fortnite:cynovel";
    const string Settings = "/Script/FortniteGame.FortGameUserSettings";
    const string Scalability = "ScalabilityGroups";

    static readonly (string Section, string Key, string Value)[] Keys =
    [
        (Settings, "bUseVSync", "False"),
        (Settings, "bMotionBlur", "False"),
        (Settings, "bShowGrass", "False"),
        (Settings, "bDisableMouseAcceleration", "True"),
        (Scalability, "sg.ShadowQuality", "0"),
        (Scalability, "sg.PostProcessQuality", "0"),
        (Scalability, "sg.EffectsQuality", "0"),
        (Scalability, "sg.FoliageQuality", "0"),
    ];

    public static string? FindIniPath() => IniExecutor.FindIniPath();

    public static bool GameRunning() => IniExecutor.GameRunning("FortniteClient-Win64-Shipping", "Cynovel");

    public static (int Keys, string Backup) Apply(Journal journal, string ini) =>
        IniExecutor.WriteKeys(journal, JournalKey, ini, Keys);

    public static bool IsApplied(string ini) =>
        Keys.All(k => string.Equals(IniExecutor.Get(ini, k.Section, k.Key), k.Value, StringComparison.OrdinalIgnoreCase));
}
