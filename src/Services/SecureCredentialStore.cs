using System.Security.Cryptography;
using System.Text.Json;
using PrireTra.Desktop.Models;

namespace PrireTra.Desktop.Services;

/// <summary>
/// The account vault, passwords and quick contacts included, in the data directory: on Windows
/// protected with DPAPI for the current user, elsewhere in a file only its owner may read or write.
/// </summary>
public sealed class SecureCredentialStore
{
    private static string VaultPath => DataDirectory.File(OperatingSystem.IsWindows() ? "vault.bin" : "vault.json");

    public static string BuildLabel(SipCredentials credentials) =>
        string.IsNullOrWhiteSpace(credentials.DisplayName)
            ? $"{credentials.Username.Trim()}@{credentials.Server.Trim()}"
            : credentials.DisplayName.Trim();

    /// <summary>Reads off the UI thread; an empty vault when none is stored.</summary>
    public Task<SipAccountVault> LoadVaultAsync() => Task.Run(() =>
    {
        var path = VaultPath;
        if (!File.Exists(path)) return new SipAccountVault([], string.Empty);
        var bytes = File.ReadAllBytes(path);
        if (OperatingSystem.IsWindows())
            bytes = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<SipAccountVault>(bytes) ?? new SipAccountVault([], string.Empty);
    });

    public async Task SaveVaultAsync(SipAccountVault vault)
    {
        var path = VaultPath;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(vault);
        if (OperatingSystem.IsWindows())
        {
            await File.WriteAllBytesAsync(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            return;
        }
        // Created owner-only before anything is written into it.
        await using var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        await stream.WriteAsync(bytes);
    }
}
