/*
 * Runs a program inside a Windows pseudoconsole and relays bytes both ways. Start creates two
 * anonymous pipes, gives one end of each to CreatePseudoConsole, and launches the program with the
 * pseudoconsole attached through a process thread attribute list. Write and SendInput push
 * keystrokes into the input pipe. ReadLoop, on its own background thread, reads the output pipe
 * and raises Output for each block. Exited comes from the Process object's exit notification, and
 * Dispose tears down the process, the pseudoconsole and both pipe ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace DravoLor.Services;

/// <summary>
/// Kör ett skal (cmd/PowerShell) i en Windows pseudokonsol (ConPTY). Utdata läses på en
/// bakgrundstråd och skickas med <see cref="Output"/>; <see cref="Exited"/> sägs när skalet
/// avslutas. Endast Windows 10 1809 och senare.
/// </summary>
internal sealed class ConPtyHost : IDisposable
{
    /// <summary>
    /// Creation flag telling CreateProcessW that the startup argument is the extended struct
    /// carrying an attribute list.
    /// </summary>
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    /// <summary>
    /// Attribute key under which UpdateProcThreadAttribute stores the pseudoconsole handle for the
    /// child.
    /// </summary>
    private static readonly IntPtr PseudoConsoleAttribute = (IntPtr)0x00020016;

    /// <summary>
    /// Zero before Start and after Dispose, which is what Resize and Dispose test before touching
    /// it.
    /// </summary>
    private IntPtr _pseudoConsole;
    private SafeFileHandle? _inputWrite;
    private SafeFileHandle? _outputRead;
    private FileStream? _input;
    private Process? _process;
    private Thread? _reader;
    private bool _disposed;

    /// <summary>Utdata från skalet: buffert och antal giltiga byte. Kommer från en bakgrundstråd.</summary>
    public event Action<byte[], int>? Output;

    /// <summary>Skalet har avslutats.</summary>
    public event Action? Exited;

    /// <summary>
    /// Startar programmet i <paramref name="path"/> i en ny pseudokonsol med den givna storleken.
    /// </summary>
    public void Start(string path, short initialCols, short initialRows)
    {
        // The pseudoconsole reads keystrokes from inputRead and writes its output to outputWrite,
        // while this class keeps _inputWrite and _outputRead. If the first CreatePipe fails, the
        // second is not attempted.
        if (!CreatePipe(out var inputRead, out _inputWrite, IntPtr.Zero, 0) ||
            !CreatePipe(out _outputRead, out var outputWrite, IntPtr.Zero, 0))
            throw new InvalidOperationException("CreatePipe misslyckades: " + Marshal.GetLastWin32Error());

        int hr = CreatePseudoConsole(new Coord(initialCols, initialRows), inputRead, outputWrite, 0, out _pseudoConsole);
        // Pseudokonsolen har egna kopior; våra ändar stängs så att läsningen slutar när skalet dör.
        inputRead.Dispose();
        outputWrite.Dispose();
        // The check comes after the two closes, so the console-side ends are released even when
        // creation fails.
        if (hr != 0) throw new InvalidOperationException("CreatePseudoConsole misslyckades: 0x" + hr.ToString("X8"));

        var startup = new StartupInfoEx();
        startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
        IntPtr size = IntPtr.Zero;
        // Called with a null list only to learn the byte size needed for one attribute; its false
        // result is expected and ignored.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        startup.AttributeList = Marshal.AllocHGlobal(size);
        try
        {
            // The pseudoconsole handle value itself is passed as lpValue, with pointer size as its
            // length, rather than a pointer to a copy of it.
            if (!InitializeProcThreadAttributeList(startup.AttributeList, 1, 0, ref size) ||
                !UpdateProcThreadAttribute(startup.AttributeList, 0, PseudoConsoleAttribute, _pseudoConsole,
                    (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new InvalidOperationException("Attributlistan kunde inte skapas: " + Marshal.GetLastWin32Error());

            // The path is quoted so that a path with spaces stays one token; with no application
            // name, Windows takes the program from that token. Handles are not inherited, so the
            // child reaches the pipes only through the pseudoconsole.
            if (!CreateProcessW(null, "\"" + path + "\"", IntPtr.Zero, IntPtr.Zero, false,
                    ExtendedStartupInfoPresent, IntPtr.Zero, null, ref startup, out var info))
                throw new InvalidOperationException("CreateProcess misslyckades: " + Marshal.GetLastWin32Error());

            // The raw handles are closed at once; the process is tracked through a Process object
            // looked up by id instead.
            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            _process = Process.GetProcessById(info.dwProcessId);
            // Without this, Process.Exited is never raised, so Exited would not fire.
            _process.EnableRaisingEvents = true;
            _process.Exited += (_, _) => Exited?.Invoke();
        }
        finally
        {
            // The list is only needed during CreateProcessW, so it is released on both success and
            // failure.
            DeleteProcThreadAttributeList(startup.AttributeList);
            Marshal.FreeHGlobal(startup.AttributeList);
        }

        // From here on Write forwards data; before this point it drops it.
        _input = new FileStream(_inputWrite, FileAccess.Write);
        // A background thread, so a blocked Read does not keep the application from exiting.
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "ConPTY-läsare" };
        _reader.Start();
    }

    private void ReadLoop()
    {
        // The same array is passed to every Output call and refilled by the next Read, so handlers
        // must copy what they keep before returning.
        var buffer = new byte[4096];
        try
        {
            using var output = new FileStream(_outputRead!, FileAccess.Read);
            int n;
            // Read returns 0 or throws once the pipe breaks, either because the console side went
            // away or because Dispose closed _outputRead; both end the loop quietly.
            while ((n = output.Read(buffer, 0, buffer.Length)) > 0)
                Output?.Invoke(buffer, n);
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Skickar byte till skalets inmatning (tangenttryck, klistrad text).</summary>
    public void Write(byte[] data, int offset, int count)
    {
        if (_input == null) return;
        _input.Write(data, offset, count);
        // Flushing sends each write straight into the pipe, so a single keystroke reaches the
        // shell without waiting for more data.
        _input.Flush();
    }

    /// <summary>Skickar text som UTF-8 till skalet, t.ex. en hel kommandorad med CRLF.</summary>
    public void SendInput(string text)
    {
        // No line ending is appended; the caller supplies CRLF when a command should run.
        var bytes = Encoding.UTF8.GetBytes(text);
        Write(bytes, 0, bytes.Length);
    }

    /// <summary>Ändrar pseudokonsolens storlek i tecken.</summary>
    public void Resize(short cols, short rows)
    {
        // Does nothing before Start or after Dispose; the HRESULT from ResizePseudoConsole is
        // ignored.
        if (_pseudoConsole != IntPtr.Zero) ResizePseudoConsole(_pseudoConsole, new Coord(cols, rows));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Kill(true) ends the whole process tree. Any failure, such as the process exiting in
        // between, is swallowed so that cleanup continues.
        try { if (_process is { HasExited: false }) _process.Kill(true); } catch { }
        _input?.Dispose();
        if (_pseudoConsole != IntPtr.Zero) { ClosePseudoConsole(_pseudoConsole); _pseudoConsole = IntPtr.Zero; }
        // Disposing the read end makes the reader thread's pending Read fail, which ReadLoop
        // catches before it returns.
        _outputRead?.Dispose();
        _process?.Dispose();
    }

    /// <summary>
    /// Matches the Win32 COORD layout: X is the column count and Y the row count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord
    {
        public readonly short X;
        public readonly short Y;
        public Coord(short x, short y) { X = x; Y = y; }
    }

    /// <summary>
    /// Mirrors STARTUPINFOW. Start sets cb to the size of the enclosing StartupInfoEx so that
    /// Windows reads the attribute list after it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, IntPtr lpPipeAttributes, int nSize);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out IntPtr phPC);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr hPC, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr hPC);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(string? lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
        bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string? lpCurrentDirectory, ref StartupInfoEx lpStartupInfo, out ProcessInformation lpProcessInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);
}
