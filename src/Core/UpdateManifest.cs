using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VdiClient.Core;

/// <summary>То, что предлагает обновить: готовый установщик, его размер и
/// сумма. Доверять ему можно лишь после <see cref="Broker"/> проверки подписи.</summary>
/// <param name="Version">версия релиза (показ), например 0.4.9.</param>
/// <param name="Build">счётчик сборок: сравнивает наверх однозначно.</param>
/// <param name="File">только имя файла установщика (без пути).</param>
/// <param name="Size">точный размер в байтах.</param>
/// <param name="Sha256">сумма установщика, 64 строчных hex.</param>
public sealed record UpdateOffer(string Version, int Build, string File, long Size, string Sha256);

/// <summary>Разбор подписанного манифеста обновлений.</summary>
public static partial class UpdateManifest
{
    /// <summary>Префикс, которого нет в самом манифесте: без него готовый
    /// манифест иначе превращается в вызов брокера.</summary>
    public static readonly byte[] SignedPrefix = Encoding.ASCII.GetBytes("zelonka-update:");

    public const string Format = "zelonka-update/1";
    public const string Platform = "windows";
    public const int MaxManifestBytes = 64 * 1024;
    public const int MaxSignatureBytes = 1024;
    public const long MaxInstallerBytes = 512L * 1024 * 1024;

    static readonly Regex FileName = FileNameRe();
    static readonly Regex Hex = HexRe();
    static readonly Regex VersionText = VersionRe();

    /// <summary>Проверяет подпись и разбирает пору для Windows. Не верит ни
    /// одному неподписанному слову: на мосте манифест без подписи красный.</summary>
    /// <param name="signed">Подпись подошла (<c>true</c>): далее только разбор
    /// под верным ключом, иначе зловредная стрелка могла бы лишь «молчать».</param>
    /// <returns><c>null</c>, если нечего ставить (<c>reason</c> — почему вслух).</returns>
    public static UpdateOffer? Parse(byte[] manifest, string signatureText, byte[] publicKey,
        int ownBuild, Func<byte[], byte[], byte[], bool> verify, out bool signed, out string reason)
    {
        signed = false;
        // A zero or negative own build ends the check before any signature work.
        if (ownBuild <= 0) { reason = "сборка без номера обновлений не ищет"; return null; }
        if (publicKey.Length != 32) { reason = "неверный открытый ключ"; return null; }
        if (manifest.Length == 0 || manifest.Length > MaxManifestBytes)
        { reason = $"манифест {manifest.Length} байт"; return null; }
        byte[] sig;
        // Surrounding whitespace, such as a trailing newline in a signature file, is trimmed
        // before decoding.
        try { sig = Convert.FromBase64String(signatureText.Trim()); }
        catch (FormatException) { reason = "подпись — не base64"; return null; }
        if (sig.Length != 64) { reason = $"подпись {sig.Length} байт"; return null; }

        // The prefix is signed together with the manifest, so a signature over the bare manifest
        // bytes never verifies here. Verification runs before any JSON is parsed.
        var signedBytes = new byte[SignedPrefix.Length + manifest.Length];
        SignedPrefix.CopyTo(signedBytes, 0);
        manifest.CopyTo(signedBytes, SignedPrefix.Length);
        if (!verify(publicKey, signedBytes, sig))
        { reason = "подпись манифеста не сошлась"; return null; }

        // отсюда всё слово верного ключа
        try
        {
            using var doc = JsonDocument.Parse(manifest);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { reason = "манифест — не объект"; return null; }
            if (!root.TryGetProperty("format", out var f) || f.ValueKind != JsonValueKind.String
                || f.GetString() != Format)
            { reason = "неизвестный формат манифеста"; return null; }
            // signed becomes true only once the signature holds and the format is known. Every
            // later refusal, such as an older build, reports signed together with its reason.
            signed = true;
            if (!root.TryGetProperty(Platform, out var p) || p.ValueKind != JsonValueKind.Object)
            { reason = "в манифесте нет Windows"; return null; }
            if (!p.TryGetProperty("build", out var bEl) || bEl.ValueKind != JsonValueKind.Number
                || !bEl.TryGetInt32(out var build) || build <= 0 || build > 999_999)
            { reason = "неверный номер сборки"; return null; }
            // The build must be strictly higher: own 120 against manifest 120 gives "сборка 120 не
            // выше своей 120".
            if (build <= ownBuild)
            { reason = $"сборка {build} не выше своей {ownBuild}"; return null; }
            var version = Text(p, "version");
            if (version is null || !VersionText.IsMatch(version))
            { reason = "неверная версия"; return null; }
            var file = Text(p, "file");
            // The pattern allows no slash, colon, or leading dot or dash, so only a bare name of
            // up to 100 characters passes. ".." is refused even inside a name.
            if (file is null || !FileName.IsMatch(file) || file.Contains(".."))
            { reason = "недопустимое имя файла"; return null; }
            // Size must be from 1 to 536,870,912 bytes (512 MiB).
            if (!p.TryGetProperty("size", out var sizeEl) || sizeEl.ValueKind != JsonValueKind.Number
                || !sizeEl.TryGetInt64(out var size) || size <= 0 || size > MaxInstallerBytes)
            { reason = "неверный размер"; return null; }
            var sha = Text(p, "sha256");
            // Only lowercase hex is accepted, which matches the lowercase digest compared in
            // Matches.
            if (sha is null || !Hex.IsMatch(sha)) { reason = "неверная сумма SHA-256"; return null; }
            reason = "";
            return new UpdateOffer(version, build, file, size, sha);
        }
        catch (JsonException) { reason = "манифест — не JSON"; return null; }
    }

    static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Сверяет файл установщика с предложением: сначала длину, затем
    /// сумму SHA-256.</summary>
    public static bool Matches(Stream file, UpdateOffer offer)
    {
        // The length check skips hashing a file of the wrong size. Rewinding is needed because
        // HashData reads from the current position.
        if (file.Length != offer.Size) return false;
        file.Position = 0;
        return Convert.ToHexStringLower(SHA256.HashData(file)) == offer.Sha256;
    }

    /// <summary>Старая и новая версии для согласия: при одинаковой версии
    /// различаются номером сборки.</summary>
    public static (string New, string Old) Versions(UpdateOffer offer, string ownVersion, int ownBuild)
    {
        // Offer 0.4.9 build 130 against own 0.4.9 build 120 gives ("0.4.9, сборка 130", "сборка
        // 120"). Against own 0.4.8 it gives ("0.4.9", "0.4.8").
        var shown = offer.Version == ownVersion
            ? $"{offer.Version}, сборка {offer.Build}"
            : offer.Version;
        var old = offer.Version == ownVersion ? $"сборка {ownBuild}" : ownVersion;
        return (shown, old);
    }

    /// <summary>
    /// Two to four dot-separated parts of up to five digits each. \z, unlike $, rejects a trailing
    /// newline.
    /// </summary>
    [GeneratedRegex("^[0-9]{1,5}(\\.[0-9]{1,5}){1,3}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRe();

    [GeneratedRegex("^[a-z0-9][a-z0-9.-]{0,99}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex FileNameRe();

    [GeneratedRegex("^[0-9a-f]{64}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex HexRe();
}

/// <summary>Отказ обновления вслух: сбой связи или не тот установщик; кнопку не
/// снимает.</summary>
public sealed class UpdateException(string message, bool corrupt = false) : Exception(message)
{
    /// <summary>Файл сошёлся по размеру, но не по сумме.</summary>
    public bool Corrupt { get; } = corrupt;
}
