/*
 * Tests core pieces each in isolation: the stored game list, INI editing, catalog search and DNS
 * timing. Each test works in its own temp folder, which Dispose removes.
 */
using System.Net;
using System.Net.Sockets;
using Obderel.Core.Games;
using Obderel.Core.Tweaks;

namespace Obderel.Core.Tests;

public sealed class PartsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obderel-parts-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void GameListSurvivesAReloadAndMergesTheOldFile()
    {
        // Seeds a "games" file in the folder root for GameLibrary to pick up. The list that comes
        // back holds neither of its lines once the old game is removed.
        File.WriteAllLines(Path.Combine(_dir, "games"), [@"C:\Old\game.exe", "notes.txt"]);
        var library = new GameLibrary(_dir);
        var changes = 0;
        library.Changed += (_, _) => changes++;

        library.Add(@"C:\Games\fortnite.exe");
        library.Add(@"c:\games\FORTNITE.exe");
        library.Remove(@"C:\OLD\GAME.EXE");

        // Only the first Add and the Remove count. The second Add differs only in case, is treated
        // as a duplicate and raises no Changed.
        Assert.Equal(2, changes);
        Assert.Equal([@"C:\Games\fortnite.exe"], File.ReadAllLines(Path.Combine(_dir, "Stored", "games")));
        Assert.Equal([@"C:\Games\fortnite.exe"], new GameLibrary(_dir).Games);
    }

    [Fact]
    public void IniEditsKeepTheRestOfTheFile()
    {
        // "X" updates "x" case-insensitively, and the " ; note" tail goes when the value is
        // replaced. A new key lands after the section's last key, ahead of its blank line, and a
        // new section is appended after a blank line. Removing C's only key drops the section and
        // that blank line.
        var ini = IniDocument.Parse("# top\n[A]\nx=1 ; note\n\n[B]\ny=2\n");

        ini.Set("A", "X", "5");
        ini.Set("A", "z", "3");
        ini.Set("C", "w", "4");
        Assert.Equal("# top\n[A]\nx=5\nz=3\n\n[B]\ny=2\n\n[C]\nw=4\n", ini.ToString());

        ini.Remove("C", "w");
        ini.Remove("A", "z");
        Assert.Equal("# top\n[A]\nx=5\n\n[B]\ny=2\n", ini.ToString());
        Assert.Null(ini.Get("B", "x"));
    }

    [Fact]
    public void SearchUnderstandsPlainWords()
    {
        // Words lowercases and strips punctuation, splits "144hz" into number and unit as well,
        // and drops "fix" and "my".
        Assert.Equal(["144hz", "144", "hz", "lag"], CatalogSearch.Words("Fix my 144hz lag!"));
        // Null means no usable words at all; an empty list means words that match nothing.
        Assert.Null(CatalogSearch.Search("fix my pc", _ => ""));
        Assert.Equal([11], CatalogSearch.Search("144hz", _ => "")!);
        Assert.Equal([23, 24], CatalogSearch.Search("fortnite", _ => "")!.Order());
        var lag = CatalogSearch.Search("fix lag", t => t.Category.ToString())!;
        Assert.Contains(14, lag);
        Assert.Contains(18, lag);
        Assert.DoesNotContain(2, lag);
        Assert.Empty(CatalogSearch.Search("zzzz", _ => "")!);
    }

    [Fact]
    public async Task DnsTimingNeedsAnswersFromTheResolver()
    {
        // Binding loopback port 53 needs permission to use a low port. Each query is echoed back
        // with the high bit of byte 2 set, the DNS header's response flag, for three queries in
        // all.
        using var resolver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 53));
        var answering = Task.Run(async () =>
        {
            for (var i = 0; i < 3; i++)
            {
                var query = await resolver.ReceiveAsync();
                var reply = query.Buffer.ToArray();
                reply[2] |= 0x80;
                await resolver.SendAsync(reply, reply.Length, query.RemoteEndPoint);
            }
        });

        var result = DnsBenchmark.Measure(new DnsProvider("Local", ["127.0.0.1", "127.0.0.1"]), 3);
        await answering;

        Assert.NotNull(result);
        Assert.InRange(result.MedianMs, 0, 1500);
        // With nobody answering, no round counts.
        Assert.Null(DnsBenchmark.Measure(new DnsProvider("Silent", ["127.0.0.2", "127.0.0.2"]), 1));
    }
}
