/*
 * Keeps remembered device tokens in a JSON list, one entry per server address and login. A token
 * is encrypted with AES-GCM when a key is given and stored as plain text otherwise. Every
 * operation reads the whole file, changes the list in memory and writes it back, so nothing is
 * cached between calls. File and JSON errors never escape: an unreadable file counts as empty, and
 * a failed write is only logged. HelloVault also uses Seal and Open to protect its saved
 * passwords.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VdiClient.Core;

/// <summary>
/// Токены устройства («запомнить это устройство») — по адресу сервера и логину, в одном
/// файле под %LOCALAPPDATA%\VDI Client. При сохранённом пароле токен запечатан ключом
/// из Windows Hello (AES-GCM), иначе лежит как есть.
/// </summary>
public static class DeviceTokens
{
    /// <summary>
    /// Sealed tells whether Token is Seal's base64 output or the token itself, and Open uses it to
    /// decide whether a key is needed.
    /// </summary>
    public sealed record Entry(string Address, string Login, string Token, bool Sealed);

    static string FilePath => Path.Combine(Log.Folder, "device-tokens.json");

    public static void Save(string token, string address, string login, byte[]? sealKey)
    {
        var entries = Read();
        // Removing any existing match first leaves at most one entry per address, compared without
        // case, and login, compared with case.
        entries.RemoveAll(e => Same(e, address, login));
        entries.Add(new Entry(address, login, sealKey is null ? token : Seal(token, sealKey), sealKey is not null));
        Write(entries);
    }

    /// <summary>Токен как есть или распечатанный ключом helloKey; null — нет или не открылся.</summary>
    public static string? Load(string address, string login, byte[]? helloKey)
        => Read().Find(e => Same(e, address, login)) is { } entry ? Open(entry, helloKey) : null;

    /// <summary>Тот же токен под другим ключом (null — без ключа); не открылся — ничего.</summary>
    public static void Rewrap(string address, string login, byte[]? oldKey, byte[]? newKey)
    {
        // A missing entry, or a sealed token the old key cannot open, leaves the file as it is; an
        // unsealed token opens without any key.
        if (Load(address, login, oldKey) is { } token)
            Save(token, address, login, newKey);
    }

    public static void Delete(string address, string login)
        => Remove(e => Same(e, address, login));

    public static void DeleteAll(string address)
        => Remove(e => string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase));

    /// <summary>Токены других логинов этого сервера.</summary>
    public static void DeleteOthers(string address, string login)
        => Remove(e => string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase) && e.Login != login);

    /// <summary>AES-GCM: случайный nonce, шифротекст и метка — одной строкой base64.</summary>
    internal static string Seal(string text, byte[] key)
    {
        var plain = Encoding.UTF8.GetBytes(text);
        // The layout is a 12-byte nonce, then ciphertext as long as the UTF-8 text, then a 16-byte
        // tag; a 5-byte token gives 33 bytes, which is 44 base64 characters.
        var sealedBytes = new byte[12 + plain.Length + 16];
        RandomNumberGenerator.Fill(sealedBytes.AsSpan(0, 12));
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(sealedBytes.AsSpan(0, 12), plain, sealedBytes.AsSpan(12, plain.Length), sealedBytes.AsSpan(12 + plain.Length));
        return Convert.ToBase64String(sealedBytes);
    }

    internal static string? Open(string sealedText, byte[] key)
    {
        try
        {
            var sealedBytes = Convert.FromBase64String(sealedText);
            // Taking away the 28 bytes of nonce and tag leaves the ciphertext length; input
            // shorter than 28 bytes gives a negative size and ends in the catch below.
            var plain = new byte[sealedBytes.Length - 28];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(sealedBytes.AsSpan(0, 12), sealedBytes.AsSpan(12, plain.Length), sealedBytes.AsSpan(12 + plain.Length), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException or OverflowException)
        {
            // A wrong key or altered data fails the tag check, so callers get null instead of an
            // exception.
            return null;
        }
    }

    /// <summary>
    /// An unsealed token is returned whatever key is passed; a sealed one needs a key and gives
    /// null without one.
    /// </summary>
    static string? Open(Entry entry, byte[]? key)
        => !entry.Sealed ? entry.Token : key is null ? null : Open(entry.Token, key);

    static bool Same(Entry e, string address, string login)
        => string.Equals(e.Address, address, StringComparison.OrdinalIgnoreCase) && e.Login == login;

    static void Remove(Predicate<Entry> match)
    {
        var entries = Read();
        // The file is written only when something was removed, so deleting an entry that is not
        // there leaves the file alone.
        if (entries.RemoveAll(match) > 0) Write(entries);
    }

    static List<Entry> Read()
    {
        try
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? [] : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    static void Write(List<Entry> entries)
    {
        try
        {
            Directory.CreateDirectory(Log.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Info("токен устройства не сохранён: " + ex.Message);
        }
    }
}
