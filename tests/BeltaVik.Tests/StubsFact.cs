using System.Net.NetworkInformation;

namespace BeltaVik.Tests;

/// <summary>
/// A test that uses the network runs only inside stubs/run, on the program's side of the stand-ins'
/// own network (BELTAVIK_STUBS set, 192.0.2.10 on a local link); anywhere else it is skipped.
/// </summary>
public sealed class StubsFactAttribute : FactAttribute
{
    public StubsFactAttribute() => Skip = Stubs.Missing;
}

/// <inheritdoc cref="StubsFactAttribute" />
public sealed class StubsTheoryAttribute : TheoryAttribute
{
    public StubsTheoryAttribute() => Skip = Stubs.Missing;
}

/// <summary>One at a time: the network tests share one router and one server.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class Stubs
{
    public const string Name = "stubs";

    public static string? Missing =>
        Environment.GetEnvironmentVariable("BELTAVIK_STUBS") != "1" ? "uses the network: run through stubs/run"
        : !NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Any(u => u.Address.ToString() == "192.0.2.10") ? "BELTAVIK_STUBS is set outside stubs/run's bv-client"
        : null;
}
