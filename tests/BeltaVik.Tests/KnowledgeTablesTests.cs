using System.Net;
using BeltaVik.Core.Checks;
using BeltaVik.Core.Knowledge;
using BeltaVik.Core.Net;

namespace BeltaVik.Tests;

/// <summary>The knowledge tables the program ships, over the addresses the stand-ins use.</summary>
public class KnowledgeTablesTests
{
    /// <summary>The App's registry.bin, read from the repository as the App reads its resource.</summary>
    private static Stream ShippedRegistry()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BeltaVik.slnx"))) dir = dir.Parent!;
        return File.OpenRead(Path.Combine(dir.FullName, "003_BeltaVikApp/src/Resources/registry.bin"));
    }

    [Fact]
    public void ShippedTables_NameTheStandInsProvider()
    {
        var knowledge = new KnowledgeBase(new TestPlatform { Registry = ShippedRegistry() });
        var wan = IPAddress.Parse("198.51.100.1");
        var v4 = knowledge.Asn!.Find(wan)!;
        var v6 = knowledge.Asn.Find(IPAddress.Parse("2001:db8:a::10"))!;
        var block = knowledge.Registry!.Find(wan)!;
        Assert.Equal((64512u, "Example Net", 64512u), (v4.Number, v4.Name, v6.Number));
        Assert.Equal(("EXAMPLE-NET", "ZZ", BlockStatus.Assigned), (block.Name, block.Country, block.Status));
        // One upstream system, whose name turns up in the upstream fact below.
        Assert.Equal([64513u], knowledge.NetworkFor(64512)!.Upstreams);
        Assert.Equal("Example Net", knowledge.ProviderFor(64512)?.Name);
        Assert.Equal("public-dynamic", knowledge.ObservedFor(64512, mobile: false)?.Ipv4?.Value);
        Assert.Equal("Test Network", knowledge.CarrierFor("00101"));

        var finding = Verdicts.Provider(knowledge, v4, v6, block, null, anyAddress: true, mobile: false);
        Assert.Equal((Outcome.Info, "ProviderListed", "Example Net"), (finding.Outcome, finding.Summary, finding.Args[0]));
        // Keyed by label; a fact's Text is used when set and its localization key otherwise, so
        // formatted names and keys such as ProviderIpv4PublicDynamic compare alike.
        var facts = finding.Facts.ToDictionary(f => f.Label, f => f.Text ?? f.Key);
        Assert.Equal("Example Net (AS64512)", facts["FactNetwork"]);
        Assert.Equal("EXAMPLE-NET (ZZ)", facts["FactBlock"]);
        Assert.Equal("Example Transit (AS64513)", facts["FactUpstreams"]);
        Assert.Equal("ProviderIpv4PublicDynamic", facts["FactProviderIpv4"]);
        Assert.Equal("ProviderPort25Open", facts["FactProviderPort25"]);
    }
}
