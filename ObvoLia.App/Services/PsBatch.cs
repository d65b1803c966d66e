/*
 * Runs read-only PowerShell detection expressions in a few parallel powershell.exe processes and
 * returns each one's text output keyed by the expression itself. Run splits the expressions into
 * chunks. RunChunk runs each chunk as a temporary script from BuildScript and parses the JSON it
 * prints. Matches compares one output with a detection's expected value.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ObvoLia.Core.Models;

namespace ObvoLia.App.Services;

public static class PsBatch
{
    /// <summary>Read-only detection expressions run as min(N, Processes)
    /// concurrent PowerShell processes; each output is keyed by its own
    /// expression.</summary>
    public static int Processes { get; set; } = 3;
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);

    public static IReadOnlyDictionary<string, string> Run(IEnumerable<string> expressions)
    {
        var exprs = expressions.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct().ToList();
        var results = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        if (exprs.Count == 0) return results;
        // Round-robin split: 7 expressions with Processes 3 give indices 0,3,6 / 1,4 / 2,5; 2
        // expressions give only two chunks.
        var chunks = Enumerable.Range(0, Math.Min(Processes, exprs.Count))
            .Select(p => exprs.Where((_, i) => i % Processes == p).ToList()).ToList();
        Parallel.ForEach(chunks, chunk =>
        {
            // A failed chunk leaves its expressions absent from the result without affecting the
            // other chunks.
            try { foreach (var (k, v) in RunChunk(chunk)) results[k] = v; }
            catch { /* missing keys = no result for those expressions */ }
        });
        return results;
    }

    public static string BuildScript(IReadOnlyList<string> exprs)
    {
        var sb = new StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Continue'");
        sb.AppendLine("$__r = [ordered]@{}");
        for (int i = 0; i < exprs.Count; i++)
        {
            sb.AppendLine("try {");
            sb.AppendLine("  $__o = & {");
            sb.AppendLine(exprs[i]);
            // Errors are dropped and output flattened to text; a terminating error stores an empty
            // string under the index.
            sb.AppendLine("  } 2>$null | Out-String");
            sb.AppendLine($"  $__r['{i}'] = $__o");
            sb.AppendLine($"}} catch {{ $__r['{i}'] = '' }}");
        }
        // UTF-8 matches StandardOutputEncoding, and the marker lets RunChunk find the JSON after
        // any other printed text.
        sb.AppendLine("[Console]::OutputEncoding = [Text.Encoding]::UTF8");
        sb.AppendLine("'@@PSBATCH@@' + ($__r | ConvertTo-Json -Compress)");
        return sb.ToString();
    }

    static Dictionary<string, string> RunChunk(IReadOnlyList<string> exprs)
    {
        var file = Path.Combine(Path.GetTempPath(), $"obvolia-scan-{Guid.NewGuid():N}.ps1");
        // The BOM makes Windows PowerShell read non-ASCII script text as UTF-8.
        File.WriteAllText(file, BuildScript(exprs), new UTF8Encoding(true));
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{file}\"")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
              StandardOutputEncoding = Encoding.UTF8 };
            using var p = System.Diagnostics.Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync();
            // Stderr is drained so a full pipe cannot stall the process.
            p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit((int)Timeout.TotalMilliseconds))
            {
                // On timeout the process tree is killed and the chunk returns nothing.
                try { p.Kill(true); } catch { }
                return new();
            }
            var text = stdout.Result;
            var idx = text.LastIndexOf("@@PSBATCH@@", StringComparison.Ordinal);
            if (idx < 0) return new();
            using var doc = JsonDocument.Parse(text[(idx + "@@PSBATCH@@".Length)..].Trim());
            var outMap = new Dictionary<string, string>();
            // String indices from BuildScript map back to expression text; non-string values
            // become empty strings.
            foreach (var p2 in doc.RootElement.EnumerateObject())
                if (int.TryParse(p2.Name, out var i) && i < exprs.Count)
                    outMap[exprs[i]] = p2.Value.ValueKind == JsonValueKind.String ? p2.Value.GetString() ?? "" : "";
            return outMap;
        }
        finally { try { File.Delete(file); } catch { } }
    }

    public static bool Matches(ActionSpec detection, string output)
    {
        // Trimmed, case-insensitive comparison. With NotExpect set, any non-empty other output
        // matches; otherwise Expect must be present, so output "1\r\n" matches Expect "1".
        var o = output.Trim();
        return detection.NotExpect != null
            ? o.Length > 0 && !o.Equals(detection.NotExpect, StringComparison.OrdinalIgnoreCase)
            : o.Equals(detection.Expect!.Value.GetString(), StringComparison.OrdinalIgnoreCase);
    }
}
