/*
 * Reads, writes and deletes single registry values under HKLM or HKCU, and records each value's
 * prior state so it can be put back. Apply captures that prior state with ReadPre, then passes the
 * journal entry and the actual write or delete to WriteThrough together. Revert gives the stored
 * prior state to RestorePre. RestorePre rewrites the old value with its recorded kind, or deletes
 * a value that did not exist before.
 */
using Microsoft.Win32;
using ObvoLia.Core.Models;
using System.Text.Json;

namespace ObvoLia.Core.Executors;

public sealed class RegistryExecutor : IActionExecutor
{
    public IEnumerable<string> Types => ["reg", "regdelete"];

    /// <summary>
    /// Only these two hive names are accepted; any other string throws before a key is opened.
    /// </summary>
    public static RegistryKey Root(string hive) => hive switch
    {
        "HKLM" => Registry.LocalMachine,
        "HKCU" => Registry.CurrentUser,
        _ => throw new NotSupportedException($"hive {hive}"),
    };

    public static RegPre ReadPre(string hive, string path, string name)
    {
        using var key = Root(hive).OpenSubKey(path);
        // DoNotExpandEnvironmentNames keeps ExpandString data in its raw %VAR% form, so a restore
        // writes back the unexpanded text.
        var raw = key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A missing key and a missing value are both recorded as Existed = false, so reverting
        // deletes the value instead of writing one.
        if (key is null || raw is null)
            return new RegPre { Existed = false, Hive = hive, Path = path, Name = name };

        // Kind is stored as the RegistryValueKind name, such as DWord, which is the spelling
        // WriteValue switches on.
        var e = new RegPre { Existed = true, Hive = hive, Path = path, Name = name,
                             Kind = key.GetValueKind(name).ToString() };
        // GetValue returns a DWord as signed int and a QWord as signed long; 0xFFFFFFFF would read
        // as -1 and then fail GetUInt32 on restore, so it is widened to 4294967295, and a QWord
        // with its high bit set is kept unsigned for GetUInt64 likewise.
        object val = raw is int i ? (long)unchecked((uint)i) : raw is long l ? unchecked((ulong)l) : raw;
        e.Value = JsonSerializer.SerializeToElement(val);
        return e;
    }

    public static void WriteValue(string hive, string path, string name,
                                  string valueType, JsonElement value)
    {
        // CreateSubKey opens the key writable and creates any missing path segments, so a write
        // also succeeds where the key was absent.
        using var key = Root(hive).CreateSubKey(path, true);
        switch (valueType)
        {
            // The JSON number is unsigned here, and the cast keeps the bits: 4294967295 becomes
            // int -1, stored as 0xFFFFFFFF.
            case "DWord":        key.SetValue(name, (int)value.GetUInt32(), RegistryValueKind.DWord); break;
            case "QWord":        key.SetValue(name, (long)value.GetUInt64(), RegistryValueKind.QWord); break;
            case "String":       key.SetValue(name, value.GetString() ?? "", RegistryValueKind.String); break;
            // Binary data may be either a JSON array of byte numbers or a base64 string.
            case "Binary":       key.SetValue(name, value.ValueKind == JsonValueKind.Array
                                     ? value.EnumerateArray().Select(b => b.GetByte()).ToArray()
                                     : value.GetBytesFromBase64(), RegistryValueKind.Binary); break;
            case "ExpandString": key.SetValue(name, value.GetString() ?? "", RegistryValueKind.ExpandString); break;
            case "MultiString":  key.SetValue(name, value.EnumerateArray().Select(s => s.GetString() ?? "").ToArray(),
                                     RegistryValueKind.MultiString); break;
            default: throw new NotSupportedException($"valueType {valueType}");
        }
    }

    public static void DeleteValue(string hive, string path, string name)
    {
        // If the key is missing, key is null and nothing is deleted.
        using var key = Root(hive).OpenSubKey(path, true);
        key?.DeleteValue(name, throwOnMissingValue: false);   // value-only; never the key
    }

    public static void RestorePre(RegPre p)
    {
        // The value is rewritten with its original kind from ReadPre rather than with the action's
        // valueType.
        if (p.Existed) WriteValue(p.Hive, p.Path, p.Name!, p.Kind!, p.Value!.Value);
        else DeleteValue(p.Hive, p.Path, p.Name!);
    }

    public void Apply(string tweakId, ActionSpec a, ExecContext ctx)
    {
        // The prior state is read before the journal write, so it reflects the value as it stood
        // before this action.
        var pre = ReadPre(a.Hive!, a.Path!, a.Name!);
        ctx.Journal.WriteThrough(new JournalEntry
        {
            Kind = "write", TweakId = tweakId, Action = a.Type, Pre = pre,
            Post = JsonSerializer.SerializeToElement(
                a.Type == "reg" ? (object?)a.Value : new { deleted = true }),
        }, () =>
        {
            // Only "reg" writes a value; "regdelete" and any other type delete it.
            if (a.Type == "reg") WriteValue(a.Hive!, a.Path!, a.Name!, a.ValueType!, a.Value!.Value);
            else DeleteValue(a.Hive!, a.Path!, a.Name!);
        });
    }

    public void Revert(JournalEntry w, ExecContext ctx)
    {
        // Only Pre is needed to undo the change; Post is not read here.
        RestorePre(w.Pre!);
        ctx.Narrate($"restored: reg {w.Pre!.Hive}\\{w.Pre.Path} : {w.Pre.Name}" +
                    (w.Action == "regdelete" ? " (deleted value restored)" : ""));
    }
}
