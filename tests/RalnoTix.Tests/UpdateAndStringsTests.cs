using System.Text.Json;
using System.Text.RegularExpressions;
using RalnoTix.Windows.Services;
using Xunit;

namespace RalnoTix.Tests;

public class UpdateAndStringsTests
{
    // A release is offered only when newer; its minimum version gates only builds below it.
    [Fact]
    public void OfferedReleaseIsRequiredOnlyBelowItsMinimum()
    {
        Assert.Null(UpdateService.ReadRelease("""{"version":"1.2.0","minimumVersion":"1.2.0"}""", "1.2.0"));
        Assert.Null(UpdateService.ReadRelease("", "1.2.0"));
        Assert.Null(UpdateService.ReadRelease("""{"version":"1.3.0","minimumVersion":"1.1.0"}""", "1.2.0")!.MinimumVersion);
        Assert.Equal("1.3.0", UpdateService.ReadRelease("""{"version":"1.3.0","minimumVersion":"1.3.0"}""", "1.2.0")!.MinimumVersion);
    }

    // Every key the program looks up is in the English and Chinese catalogs shipped beside it,
    // and every key filled by Format has a token for its values.
    [Fact]
    public void CatalogsHoldEveryKeyTheProgramLooksUp()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Programs.sln"))) root = Path.GetDirectoryName(root)!;
        var source = string.Join("\n", Directory.GetFiles(Path.Combine(root, "src/RalnoTix/Windows"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        var looked = Regex.Matches(source, @"(?:\.Get\(|\.Format\(|(?:tr|Instance)\[)\s*""([a-z_]+\.[a-z0-9_.]+)""").Select(m => m.Groups[1].Value).ToHashSet();
        var formatted = Regex.Matches(source, @"\.Format\(\s*""([a-z_]+\.[a-z0-9_.]+)""").Select(m => m.Groups[1].Value);
        var strings = Path.Combine(AppContext.BaseDirectory, "Resources", "Strings");
        foreach (var code in new[] { "en", "zh-Hans" })
        {
            var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(strings, code + ".json")))!;
            Assert.Empty(looked.Where(key => !catalog.ContainsKey(key)));
            Assert.Empty(formatted.Where(key => !catalog[key].Contains('%')));
        }
        Assert.Contains("9.9.9", L10nService.Instance.Format("update.current_version", "9.9.9"));
    }
}
