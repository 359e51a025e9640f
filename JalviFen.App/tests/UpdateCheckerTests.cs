/*
 * Feeds hand-built manifests to UpdateChecker.Parse. The tests check which versions are offered,
 * that a site-relative link is resolved against the origin, and that other kinds of link give no
 * update.
 */
using System;
using JalviFen.App.Services;
using Xunit;

namespace JalviFen.App.Tests;

public sealed class UpdateCheckerTests
{
    private const string Origin = "http://localhost:5080";

    /// <summary>
    /// Builds the manifest's windows entry by string concatenation, so the version and url are
    /// inserted exactly as given.
    /// </summary>
    private static string Manifest(string version, string url) =>
        "{\"windows\":{\"version\":\"" + version + "\",\"url\":\"" + url + "\"}}";

    [Fact]
    public void NewerBuild_IsOfferedWithItsSiteRelativeLinkResolved()
    {
        var update = UpdateChecker.Parse(Manifest("1.2.4", "/downloads/JalviFen-1.2.4.exe"), Origin, new Version(1, 2, 3));

        Assert.Equal(new Version(1, 2, 4), update!.Version);
        Assert.Equal("http://localhost:5080/downloads/JalviFen-1.2.4.exe", update.Url);
    }

    [Fact]
    public void EqualBuild_IsNotOffered_EvenWithAnotherRevision()
    {
        Assert.Null(UpdateChecker.Parse(Manifest("1.2.3.9", "/downloads/x.exe"), Origin, new Version(1, 2, 3)));
    }

    [Theory]
    [InlineData("http://downloads.example.test/x.exe")]
    [InlineData("//downloads.example.test/x.exe")]
    [InlineData("javascript:alert(1)")]
    public void UnsafeLink_IsRefused(string url)
    {
        // Another host, a scheme-relative link and a javascript link are each expected to give
        // null, even for a far newer version.
        Assert.Null(UpdateChecker.Parse(Manifest("9.0.0", url), Origin, new Version(1, 0, 0)));
    }
}
