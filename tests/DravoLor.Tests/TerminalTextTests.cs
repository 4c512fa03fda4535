/*
 * Passes raw terminal output to TerminalText.AppendOutput and checks the plain text added after an
 * existing prompt.
 */
using System.Text;
using DravoLor.Services;

namespace DravoLor.Tests;

/// <summary>The smart terminal's output as plain text.</summary>
public class TerminalTextTests
{
    [Fact]
    public void AppendOutputStripsEscapeSequencesAndAppliesBackspace()
    {
        var buffer = new StringBuilder("C:\\>");
        // Escape sequences vanish, "\b \b" erases the extra "r", and the trailing incomplete
        // escape is dropped.
        TerminalText.AppendOutput(buffer, "\x1b]0;cmd.exe\x07\x1b[?25l\x1b[32mdirr\x1b[0m\b \b\x1b[K\r\nVolym i enhet C\x1b[");
        Assert.Equal("C:\\>dir\nVolym i enhet C", buffer.ToString());
    }
}
