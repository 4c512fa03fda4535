using System.Text;
using System.Text.RegularExpressions;

namespace DravoLor.Services;

/// <summary>
/// Gör skalets utdata till ren text för en TextBlock: escape-sekvenser (färger, markörflytt,
/// fönstertitel) tas bort.
/// </summary>
internal static class TerminalText
{
    /// <summary>CSI (ESC [ … slutbokstav), OSC (ESC ] … BEL eller ESC \) och korta ESC-sekvenser.</summary>
    private const string EscapeSequence = @"\x1B(?:\][^\x07\x1B]*(?:\x07|\x1B\\)?|\[[0-?]*[ -/]*[@-~]?|[ -/]*[0-~]?)";

    /// <summary>
    /// Lägger <paramref name="output"/> till <paramref name="buffer"/> utan escape-sekvenser,
    /// CR och BEL; ett backsteg tar bort tecknet före.
    /// </summary>
    public static void AppendOutput(StringBuilder buffer, string output)
    {
        foreach (char c in Regex.Replace(output, EscapeSequence, ""))
        {
            if (c == '\b') { if (buffer.Length > 0) buffer.Length--; }
            else if (c != '\r' && c != '\a') buffer.Append(c);
        }
    }
}
