/*
 * Runs a Matrix long-poll sync loop on a background task and raises NewMessage for each message
 * sent by someone other than the session user. The sync position is stored in a file after every
 * batch, so a restart continues where it stopped. Start, StopAsync and Dispose share the _cts and
 * _loopTask fields. Static helpers manage the HKCU Run entry and a separate flag that marks the
 * user's own choice, so the default autostart applies only until that choice exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DravoLor.Services;

/// <summary>
/// Bakgrundsservice som körs när appen startas med --background och lyssnar
/// efter inkommande Matrix-meddelanden. Varje meddelande från någon annan än
/// den egna användaren rapporteras via NewMessage.
/// Auto-start registreras under HKCU\Software\Microsoft\Windows\CurrentVersion\Run.
/// </summary>
internal sealed class BackgroundNotifierService : IDisposable
{
    private const string AutoStartRegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string AutoStartValueName = "DravoLor";

    public const string BackgroundArg = "--background";

    /// <summary>
    /// Raised from the Task.Run loop rather than the UI thread, so handlers that touch UI must
    /// marshal.
    /// </summary>
    public event Action<string, string>? NewMessage;   // (avsändare, text)
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    /// <summary>
    /// While this is null, a sync only sets the position and its messages are not reported.
    /// </summary>
    private string? _lastSyncToken;
    private MatrixSession? _session;

    public bool IsRunning => _loopTask is { IsCompleted: false };

    public void Start(MatrixSession session)
    {
        if (IsRunning) return;
        _session = session;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Passing the token to Task.Run means a cancel before the task begins keeps the loop from
        // running.
        _loopTask = Task.Run(() => Loop(ct), ct);
    }

    public async Task StopAsync()
    {
        _cts?.Cancel();
        // Loop exceptions are swallowed here. StopAsync returns once the loop has exited.
        if (_loopTask is not null) try { await _loopTask; } catch { }
        _loopTask = null;
    }

    private async Task Loop(CancellationToken ct)
    {
        if (_session is null) return;
        using var client = new MatrixClient(_session.Server, _session.AccessToken);

        // Återinitiera sync-token från session-filen om möjligt
        var tokenFile = SyncTokenFile;
        try { if (File.Exists(tokenFile)) _lastSyncToken = File.ReadAllText(tokenFile); }
        catch { }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Long poll that waits up to 30 s for new events.
                var result = await client.SyncAsync(_lastSyncToken, timeoutMs: 30_000, ct);

                // Bearbeta nya meddelanden om vi har tidigare sync-state
                if (_lastSyncToken is not null)
                {
                    foreach (var room in result.Rooms)
                    {
                        foreach (var msg in room.Messages)
                        {
                            if (msg.Sender == _session.UserId) continue;  // ignorera egna
                            NewMessage?.Invoke(msg.Sender ?? "", msg.Body ?? "");
                        }
                    }
                }

                _lastSyncToken = result.NextBatch;
                // Saving after each batch lets a restart resume from this batch. Write errors are
                // ignored.
                try { File.WriteAllText(tokenFile, _lastSyncToken ?? ""); } catch { }
            }
            catch (OperationCanceledException) { return; }
            catch
            {
                // Any other error backs off for 15 s before retrying. A cancel during the wait
                // ends the loop.
                try { await Task.Delay(15000, ct); }
                catch { return; }
            }
        }
    }

    // ── Auto-start registrering ───────────────────────────────

    private static string SyncTokenFile
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AutoStartValueName);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "matrix_sync.token");
        }
    }

    public static bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(AutoStartRegistryKey);
            return key?.GetValue(AutoStartValueName) is not null;
        }
        catch { return false; }
    }

    // Aktiveras som default för dem som aldrig tagit ställning själva.
    private const string SettingsRegistryKey = @"Software\DravoLor";
    private const string ManagedByUserValue = "AutoStartManagedByUser";

    /// <summary>
    /// The user flag is not set here, so every call re-enables autostart until the user chooses.
    /// All errors are ignored.
    /// </summary>
    public static void EnsureDefaultAutoStart()
    {
        try
        {
            using var settings = Registry.CurrentUser.OpenSubKey(SettingsRegistryKey);
            if (settings?.GetValue(ManagedByUserValue) is not null)
                return; // användaren har redan valt — respektera det
            SetAutoStartInternal(true);
        }
        catch { }
    }

    public static void SetAutoStart(bool enabled)
    {
        // Errors from SetAutoStartInternal propagate from here. Recording the flag as DWORD 1
        // afterwards stops EnsureDefaultAutoStart from overriding the user's choice.
        SetAutoStartInternal(enabled);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsRegistryKey);
            key?.SetValue(ManagedByUserValue, 1, RegistryValueKind.DWord);
        }
        catch { }
    }

    private static void SetAutoStartInternal(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(AutoStartRegistryKey);
        if (key is null) return;
        if (enabled)
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;
            // Quoting keeps paths with spaces intact. The argument starts the app in background
            // mode.
            key.SetValue(AutoStartValueName, $"\"{exePath}\" {BackgroundArg}");
        }
        else
        {
            // throwOnMissingValue false makes disabling a no-op when the value is already absent.
            key.DeleteValue(AutoStartValueName, throwOnMissingValue: false);
        }
    }

    public void Dispose()
    {
        // This only signals cancellation and does not wait for the loop. Use StopAsync to wait.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
