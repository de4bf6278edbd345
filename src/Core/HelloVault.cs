/*
 * Stores passwords protected by Windows Hello in a JSON dictionary, one sealed string per server
 * address and login. A Hello key signs a fixed challenge built from the address and login. SHA-256
 * over that signature with two different prefixes gives one key that seals the password and a
 * second key that is returned for device tokens. Only SaveAsync may create the Hello key, and any
 * refusal or error from Hello turns into null. Only the sealed password is stored, so reopening it
 * needs the same signature on the same challenge.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace VdiClient.Core;

/// <summary>
/// Пароль, сохранённый под Windows Hello: по адресу сервера и логину, в файле под
/// %APPDATA%\VDI Client. Ключ Hello подписывает постоянный вызов из адреса и логина;
/// из подписи выводятся ключ, которым запечатан пароль, и второй — для токена устройства.
/// </summary>
public static class HelloVault
{
    /// <summary>
    /// TokenKey is the key for DeviceTokens, returned with the password so that one signature
    /// serves both.
    /// </summary>
    public sealed record Saved(string Password, byte[] TokenKey);

    const string KeyName = "Pribenex";

    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VDI Client");

    static string FilePath => Path.Combine(Folder, "hello.json");

    public static async Task<bool> IsAvailableAsync()
    {
        // Any exception from the platform check is reported as Hello not being available.
        try { return await KeyCredentialManager.IsSupportedAsync(); }
        catch (Exception) { return false; }
    }

    public static bool Has(string address, string login) => Read().ContainsKey(Name(address, login));

    public static void Delete(string address, string login)
    {
        var entries = Read();
        if (entries.Remove(Name(address, login))) Write(entries);
    }

    /// <summary>Сохраняет пароль; возвращает ключ для токена устройства, null — Hello отказал.</summary>
    public static async Task<byte[]?> SaveAsync(string password, string address, string login)
    {
        if (await SignAsync(address, login, create: true) is not { } signature) return null;
        var entries = Read();
        entries[Name(address, login)] = DeviceTokens.Seal(password, Derived(signature, "password"));
        // If the file cannot be written, the caller gets null, so no token key is handed out for a
        // password that was not stored.
        return Write(entries) ? Derived(signature, "token") : null;
    }

    public static async Task<Saved?> LoadAsync(string address, string login)
    {
        // Checking the file first avoids a PIN or fingerprint prompt when nothing is saved for
        // this address and login.
        if (!Read().TryGetValue(Name(address, login), out var sealedText)) return null;
        if (await SignAsync(address, login, create: false) is not { } signature) return null;
        var key = Derived(signature, "password");
        var password = DeviceTokens.Open(sealedText, key);
        // The password key is wiped after use, and only the token key leaves this method.
        CryptographicOperations.ZeroMemory(key);
        return password is null ? null : new Saved(password, Derived(signature, "token"));
    }

    public static async Task<byte[]?> TokenKeyAsync(string address, string login)
        => await SignAsync(address, login, create: false) is { } signature ? Derived(signature, "token") : null;

    /// <summary>Подпись ключом Hello; Windows спрашивает PIN или отпечаток.</summary>
    static async Task<byte[]?> SignAsync(string address, string login, bool create)
    {
        try
        {
            var opened = await KeyCredentialManager.OpenAsync(KeyName);
            // FailIfExists stops creation from replacing an existing key of the same name.
            if (opened.Status == KeyCredentialStatus.NotFound && create)
                opened = await KeyCredentialManager.RequestCreateAsync(KeyName, KeyCredentialCreationOption.FailIfExists);
            if (opened.Status != KeyCredentialStatus.Success) return null;
            // The challenge depends only on the normalised name, so each signing for one address
            // and login signs the same bytes.
            var challenge = CryptographicBuffer.CreateFromByteArray(Encoding.UTF8.GetBytes($"pribenex-hello:{Name(address, login)}"));
            var signed = await opened.Credential.RequestSignAsync(challenge);
            if (signed.Status != KeyCredentialStatus.Success) return null;
            CryptographicBuffer.CopyToByteArray(signed.Result, out var signature);
            return signature;
        }
        catch (Exception ex)
        {
            Log.Info("Windows Hello: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The two purpose prefixes give two unrelated 32-byte keys from one signature, the AES-256 key
    /// size that Seal passes to AesGcm.
    /// </summary>
    static byte[] Derived(byte[] signature, string purpose)
        => SHA256.HashData([.. Encoding.ASCII.GetBytes("pribenex-" + purpose + ":"), .. signature]);

    /// <summary>
    /// The address is lower-cased but the login keeps its case, so one server written in two cases
    /// with the same login maps to one entry.
    /// </summary>
    static string Name(string address, string login) => address.ToLowerInvariant() + "\n" + login;

    static Dictionary<string, string> Read()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    static bool Write(Dictionary<string, string> entries)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("Windows Hello: пароль не сохранён: " + ex.Message);
            return false;
        }
    }
}
