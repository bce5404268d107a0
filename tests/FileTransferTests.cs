using Xunit;

namespace CysaLix.Tests;

public sealed class FileTransferTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("qs-files-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void ChunksArriveAsOneFileAndATakenNameGetsANumber()
    {
        // The taken name forces a numbered one, and its content must stay untouched.
        File.WriteAllText(Path.Combine(_folder, "bericht.pdf"), "alt");
        var data = new byte[60_000];
        new Random(3).NextBytes(data);
        // 60 000 bytes arrive as 24 576 + 24 576 + 10 848.
        var file = new IncomingFile(FileInbox.NewId(), "bericht.pdf", (ulong)data.Length, _folder);
        // Chunk sizes as LiveSession.Transmit sends them.
        for (var offset = 0; offset < data.Length; offset += 24_576)
            file.Write((ulong)offset, data[offset..Math.Min(data.Length, offset + 24_576)]);

        var saved = file.Finish();

        Assert.Equal(Path.Combine(_folder, "bericht (1).pdf"), saved);
        Assert.Equal(data, File.ReadAllBytes(saved));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(_folder, "bericht.pdf")));
        // Exactly two files means no partial or temporary file is left beside them.
        Assert.Equal(2, Directory.GetFiles(_folder).Length);
    }

    [Fact]
    public void ChunkPastTheAnnouncedSizeIsRefusedAndAbortLeavesNothing()
    {
        var file = new IncomingFile(FileInbox.NewId(), "a.txt", 10, _folder);
        file.Write(0, new byte[8]);

        // 8 + 3 = 11 bytes would exceed the announced 10.
        Assert.Throws<SessionException>(() => file.Write(8, new byte[3]));
        file.Abort();
        // Abort also removes the 8 bytes already written.
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    [Fact]
    public void SentNameLosesItsFolderAndForbiddenCharacters()
    {
        // Folder parts are dropped, and ':' and '?' become '_'.
        Assert.Equal("a_b_.txt", FileInbox.SafeName(@"..\sub/a:b?.txt"));
        // A name that reduces to ".." is refused, not renamed.
        Assert.Throws<SessionException>(() => FileInbox.SafeName(@"x\.."));
    }

    [Fact]
    public void ListingShowsFoldersBeforeFilesAndParentStopsAtTheRoot()
    {
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "123");
        Directory.CreateDirectory(Path.Combine(_folder, "b"));
        File.WriteAllText(Path.Combine(_folder, "c.txt"), "");

        // The trailing separator is given on purpose; the returned path has it trimmed.
        var (path, entries) = FileBrowser.List(_folder + Path.DirectorySeparatorChar);

        Assert.Equal(_folder, path);
        Assert.Equal(["b:dir", "a.txt:file", "c.txt:file"], entries.Select(entry => entry.Name + ":" + entry.Kind));
        Assert.Equal(3UL, entries[1].Size);
        Assert.Equal(Path.GetDirectoryName(_folder), FileBrowser.Parent(path));
        // Walking up ends: the parent of the root is "", and "" has none.
        Assert.Equal("", FileBrowser.Parent("/"));
        Assert.Null(FileBrowser.Parent(""));
        Assert.Throws<SessionException>(() => FileBrowser.List(Path.Combine(_folder, "fehlt")));
    }

    [Fact]
    public void ListingFromTheWireDropsNamesWithASlash()
    {
        var message = WireMessage.Parse("""
            {"type":"file_listing","id":"1","path":"C:\\Daten","message":"","entries":[
              {"name":"../etc","kind":"dir"},{"name":"docs","kind":"dir"},{"name":"a.txt","kind":"file","size":5}]}
            """);

        var listing = Assert.IsType<WireMessage.FileListing>(message);
        // "../etc" is dropped; the other entries keep their order.
        Assert.Equal(["docs", "a.txt"], listing.Entries.Select(entry => entry.Name));
        Assert.Equal("C:\\Daten", listing.Path);
    }
}
