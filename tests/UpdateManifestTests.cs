/*
 * Tests UpdateManifest.Parse on JSON manifests signed with an Ed25519 key generated once per test
 * run. Each call passes the manifest bytes, a base64 signature, the public key, the caller's own
 * build and a verify callback that goes through Native.VerifyEd25519. Refusals before the
 * signature is accepted report signed as false. Signed manifests with unfit Windows fields report
 * signed as true and give a reason text. Matches and Versions are tested directly on UpdateOffer
 * values.
 */
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using VdiClient.Core;

namespace VdiClient.Tests;

public class UpdateManifestTests
{
    static readonly Ed25519PrivateKeyParameters Key = new(new SecureRandom());
    static readonly byte[] PublicKey = Key.GeneratePublicKey().GetEncoded();
    /// <summary>
    /// 64 lowercase hex characters, the form of a SHA-256 digest. It matches no real content, so
    /// Matches is expected to fail against it.
    /// </summary>
    const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    static string Manifest(Action<JsonObject>? change = null)
    {
        // Build 7 is above the default own build of 5, so the unchanged manifest is offered.
        var windows = new JsonObject { ["build"] = 7, ["version"] = "1.2.0", ["file"] = "pribenex-1.2.0.exe", ["size"] = 1000, ["sha256"] = Sha };
        var root = new JsonObject { ["format"] = "zelonka-update/1", ["windows"] = windows };
        change?.Invoke(root);
        return root.ToJsonString();
    }

    static string Sign(byte[] manifest)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        // The signed bytes are SignedPrefix followed by the manifest, in that order.
        byte[] data = [.. UpdateManifest.SignedPrefix, .. manifest];
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    // Проверка подписи — через ядро, как у Updater.
    static UpdateOffer? Parse(string manifest, string? signature = null, int ownBuild = 5, byte[]? key = null)
        => Parse(manifest, signature, ownBuild, key, out _, out _);

    static UpdateOffer? Parse(string manifest, string? signature, int ownBuild, byte[]? key, out bool signed, out string reason)
    {
        var bytes = Encoding.UTF8.GetBytes(manifest);
        // A null signature means the exact parsed bytes are signed, so the default case always
        // carries a valid signature.
        return UpdateManifest.Parse(bytes, signature ?? Sign(bytes), key ?? PublicKey, ownBuild,
            (k, data, sig) => Native.VerifyEd25519(k, data, (nuint)data.Length, sig), out signed, out reason);
    }

    [Fact]
    public void SignedNewerBuildIsOffered()
    {
        var offer = Parse(Manifest(), null, 5, null, out var signed, out var reason);
        Assert.Equal(new UpdateOffer("1.2.0", 7, "pribenex-1.2.0.exe", 1000, Sha), offer);
        Assert.True(signed);
        Assert.Equal("", reason);
        // With no "windows" section the signature still passes, and the reason names the missing
        // platform.
        Assert.Null(Parse(Manifest(r => r.Remove("windows")), null, 5, null, out _, out reason));
        Assert.Equal("в манифесте нет Windows", reason);
    }

    [Fact]
    public void NothingIsTrustedBeforeTheSignature()
    {
        // An own build of 0 is refused even though the signature is correct.
        Assert.Null(Parse(Manifest(), ownBuild: 0));                        // сборка без номера
        Assert.Null(Parse(Manifest(), key: new byte[16]));
        Assert.Null(Parse(Manifest(), "не base64"));
        // The text decodes as base64 but is not a signature of this manifest.
        Assert.Null(Parse(Manifest(), Convert.ToBase64String(new byte[32])));
        var other = Manifest(r => r["windows"]!["build"] = 8);
        // The signature was made over the build 8 manifest, so it does not verify for the build 7
        // bytes.
        Assert.Null(Parse(Manifest(), Sign(Encoding.UTF8.GetBytes(other)), 5, null, out var signed, out var reason));
        Assert.False(signed);
        Assert.Equal("подпись манифеста не сошлась", reason);
        // A validly signed manifest in format "/2" still reports signed as false.
        Assert.Null(Parse(Manifest(r => r["format"] = "zelonka-update/2"), null, 5, null, out signed, out _));
        Assert.False(signed);
    }

    [Theory]
    [InlineData("build", "7", 7, "сборка 7 не выше своей 7")]
    [InlineData("build", "0", 5, "неверный номер сборки")]
    [InlineData("version", "\"1.2.x\"", 5, "неверная версия")]
    [InlineData("file", "\"../evil.exe\"", 5, "недопустимое имя файла")]
    [InlineData("file", "\"Pribenex.exe\"", 5, "недопустимое имя файла")]
    [InlineData("size", "0", 5, "неверный размер")]
    [InlineData("sha256", "\"ABC\"", 5, "неверная сумма SHA-256")]
    public void SignedButUnfitOfferIsRefused(string field, string value, int ownBuild, string expected)
    {
        // JsonNode.Parse keeps numbers as numbers and strings as strings. A null signature
        // re-signs the changed manifest, so only the field checks can refuse it. The first row
        // shows that the build must be strictly above the own build, since 7 against 7 is refused.
        var manifest = Manifest(r => r["windows"]![field] = JsonNode.Parse(value));
        Assert.Null(Parse(manifest, null, ownBuild, null, out var signed, out var reason));
        Assert.True(signed);
        Assert.Equal(expected, reason);
    }

    [Fact]
    public void MatchesChecksLengthThenSum()
    {
        var content = Encoding.ASCII.GetBytes("installer");
        var sha = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(content));
        // Length and hash must both match. Here a size one byte too large fails, and so does the
        // right size with a different hash.
        Assert.True(UpdateManifest.Matches(new MemoryStream(content), new UpdateOffer("1.0", 2, "a.exe", content.Length, sha)));
        Assert.False(UpdateManifest.Matches(new MemoryStream(content), new UpdateOffer("1.0", 2, "a.exe", content.Length + 1, sha)));
        Assert.False(UpdateManifest.Matches(new MemoryStream(content), new UpdateOffer("1.0", 2, "a.exe", content.Length, Sha)));
    }

    [Fact]
    public void VersionsTellTheSameReleaseApartByBuild()
    {
        var offer = new UpdateOffer("1.2.0", 7, "a.exe", 1, Sha);
        // Different versions are shown bare. When the version matches, as with 1.2.0, the build
        // numbers are added to tell the two apart.
        Assert.Equal(("1.2.0", "1.1.0"), UpdateManifest.Versions(offer, "1.1.0", 5));
        Assert.Equal(("1.2.0, сборка 7", "сборка 5"), UpdateManifest.Versions(offer, "1.2.0", 5));
    }
}
