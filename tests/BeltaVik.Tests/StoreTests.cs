/*
 * Checks HistoryStore and Submissions against real files, each test in its own TempFolder that is
 * deleted on dispose. Most facts are read back through a new instance on the same path, so they
 * must have reached disk and not just memory. The history tests cover the summary that Append
 * returns and which entries PortRange counts. The submission tests cover removal, adds from
 * several threads at once, and a damaged file treated as empty.
 */
using BeltaVik.Core.History;

namespace BeltaVik.Tests;

/// <summary>A folder of its own under the system's temp folder, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The path comes from a new GUID in its 32-digit form, so tests running in parallel never
    /// share a folder; nothing here creates the folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "beltavik-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Deletion is recursive because the stores write files inside; a test that never wrote
        // leaves no folder, hence the existence check.
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}

public class StoreTests
{
    [Fact]
    public void History_AppendKeepsEveryRunAcrossInstances()
    {
        using var folder = new TempFolder();
        var at = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        // Every step uses a new HistoryStore on the same folder, so for Checks to reach 2 and
        // Since to be the first run's time, the second Append must load the first entry from disk.
        new HistoryStore(folder.Path).Append(new HistoryEntry { At = at, Network = "64500/192.168.1.1", PublicV4 = "192.0.2.10", Asn = 64500, Nat = "HomeRouter" });
        var summary = new HistoryStore(folder.Path).Append(new HistoryEntry { At = at.AddHours(1), Network = "64500/192.168.1.1" });

        // A run with no public address counts as a check but not as an address seen.
        Assert.Equal((2, at, 1, 0), (summary.Checks, summary.Since, summary.AddressesSeen, summary.Changes));
        var stored = new HistoryStore(folder.Path).Read();
        Assert.Equal(2, stored.Count);
        Assert.Equal(("192.0.2.10", 64500u, "HomeRouter"), (stored[0].PublicV4, stored[0].Asn, stored[0].Nat));
    }

    [Fact]
    public void History_ClearForgetsEverything()
    {
        using var folder = new TempFolder();
        var store = new HistoryStore(folder.Path);
        store.Append(new HistoryEntry { Network = "n", PublicV4 = "192.0.2.10", PortLow = 1024, PortHigh = 2047 });
        store.Clear();
        Assert.Empty(store.Read());
        // After Clear the range falls back to (0, 0) and the next Append counts as the first
        // check, so the summary restarts as well.
        Assert.Equal((0, 0), store.PortRange("192.0.2.10"));
        Assert.Equal(1, store.Append(new HistoryEntry { Network = "n" }).Checks);
    }

    [Fact]
    public void History_UnreadableFileCountsAsEmpty()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder.Path);
        // This is the file name HistoryStore reads; broken content there must not throw: Read
        // gives nothing and Append starts again from one check.
        File.WriteAllText(Path.Combine(folder.Path, "history.json"), "{ not json");
        var store = new HistoryStore(folder.Path);
        Assert.Empty(store.Read());
        Assert.Equal(1, store.Append(new HistoryEntry { Network = "n" }).Checks);
        Assert.Single(store.Read());
    }

    [Theory]
    [InlineData("192.0.2.10", 1024, 5119)]
    [InlineData("192.0.2.99", 0, 0)]
    [InlineData(null, 0, 0)]
    public void History_PortRange_SpansThisAddressesPorts(string? address, int low, int high)
    {
        using var folder = new TempFolder();
        var store = new HistoryStore(folder.Path);
        // Only the first two entries count, giving 1024 to 5119, their lowest low and highest
        // high. Entries without ports, with low above high, for another address or with no address
        // are ignored, and an unknown or null address gives (0, 0).
        store.Append(new HistoryEntry { Network = "n", PublicV4 = "192.0.2.10", PortLow = 4096, PortHigh = 5119 });
        store.Append(new HistoryEntry { Network = "n", PublicV4 = "192.0.2.10", PortLow = 1024, PortHigh = 2047 });
        store.Append(new HistoryEntry { Network = "n", PublicV4 = "192.0.2.10" });                                 // no pattern kept
        store.Append(new HistoryEntry { Network = "n", PublicV4 = "192.0.2.10", PortLow = 900, PortHigh = 800 });   // not a range
        store.Append(new HistoryEntry { Network = "n", PublicV4 = "198.51.100.7", PortLow = 10, PortHigh = 60000 }); // another address
        store.Append(new HistoryEntry { Network = "n", PortLow = 10, PortHigh = 60000 });                             // no address
        Assert.Equal((low, high), store.PortRange(address));
    }

    [Fact]
    public void Submissions_AddRemoveAndReadBack()
    {
        using var folder = new TempFolder();
        var sent = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
        // The data subfolder does not exist yet, so Read gives an empty list, and Add still has to
        // write it for the new instance below to find.
        var submissions = new Submissions(Path.Combine(folder.Path, "data"));
        Assert.Empty(submissions.Read());

        submissions.Add(new Submission { Id = "a1", Token = "t1", KeepUntil = "2026-04-01", SentAt = sent });
        submissions.Add(new Submission { Id = "b2", Token = "t2", SentAt = sent.AddDays(1) });
        submissions.Remove("a1");
        // Removing an id that is not there is no error and leaves the other entries in place.
        submissions.Remove("unknown");

        var back = new Submissions(Path.Combine(folder.Path, "data")).Read();
        var only = Assert.Single(back);
        Assert.Equal(("b2", "t2", null, sent.AddDays(1)), (only.Id, only.Token, only.KeepUntil, only.SentAt));
    }

    [Fact]
    public void Submissions_AddsFromManyThreadsAreAllKept()
    {
        using var folder = new TempFolder();
        var submissions = new Submissions(folder.Path);
        // The event holds all four threads until Set, so their fifty adds each overlap; an add
        // lost to another thread's write would leave fewer than 200.
        using var go = new ManualResetEventSlim();
        var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
        {
            go.Wait();
            for (var i = 0; i < 50; i++) submissions.Add(new Submission { Id = $"s{t}-{i}", Token = "t" });
        })).ToList();
        threads.ForEach(t => t.Start());
        go.Set();
        threads.ForEach(t => t.Join());
        Assert.Equal(200, submissions.Read().Count);
    }

    [Fact]
    public void Submissions_UnreadableFileCountsAsEmpty()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder.Path);
        // A cut-off array reads as empty, and the next Add writes a readable list holding only the
        // new entry.
        File.WriteAllText(Path.Combine(folder.Path, "submissions.json"), "[{");
        var submissions = new Submissions(folder.Path);
        Assert.Empty(submissions.Read());
        submissions.Add(new Submission { Id = "c3", Token = "t3" });
        Assert.Equal("c3", Assert.Single(submissions.Read()).Id);
    }
}
