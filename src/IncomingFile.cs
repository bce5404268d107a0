namespace CysaLix;

/// <summary>
/// A file the other side is sending. The chunks go into a temporary part file in the target
/// folder; Finish gives it its real name, Abort removes it.
/// </summary>
public sealed class IncomingFile
{
    private readonly string _id;
    private readonly string _folder;
    private readonly string _part;
    private readonly FileStream _stream;
    private ulong _received;

    public string Name { get; }
    public ulong Size { get; }

    /// <param name="destination">The target folder; null means the inbox.</param>
    public IncomingFile(string id, string name, ulong size, string? destination)
    {
        _id = id;
        Name = FileInbox.SafeName(name);
        Size = size;
        _folder = destination ?? FileInbox.Folder();
        // The part file takes a local id: the transfer id comes from the other side.
        _part = Path.Combine(_folder, FileInbox.NewId() + ".part");
        try
        {
            _stream = new FileStream(_part, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new SessionException("Datei kann nicht gespeichert werden: " + Name);
        }
    }

    public void Write(ulong offset, byte[] data)
    {
        var count = (ulong)data.LongLength;
        if (offset > Size || count > Size - offset) throw new SessionException("Datei ist größer als angekündigt.");
        try
        {
            _stream.Position = (long)offset;
            _stream.Write(data);
        }
        catch (IOException)
        {
            throw new SessionException("Datei kann nicht gespeichert werden: " + Name);
        }
        _received += count;
    }

    /// <summary>Returns the saved path; a taken name becomes "name (1).ext", "name (2).ext", …</summary>
    public string Finish()
    {
        _stream.Dispose();
        if (_received != Size) throw new SessionException("Datei ist unvollständig angekommen.");
        var stem = Path.GetFileNameWithoutExtension(Name);
        var extension = Path.GetExtension(Name);
        var target = Path.Combine(_folder, Name);
        for (var number = 1; File.Exists(target) || Directory.Exists(target); number++)
            target = Path.Combine(_folder, $"{stem} ({number}){extension}");
        try
        {
            File.Move(_part, target);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new SessionException("Datei kann nicht gespeichert werden: " + Name);
        }
        return target;
    }

    /// <summary>Never throws: it also runs while a session closes.</summary>
    public void Abort()
    {
        _stream.Dispose();
        try { File.Delete(_part); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public TransferItem Item(string state, string? destination = null) => new()
    {
        Id = _id,
        Name = Name,
        Size = Size,
        Received = _received,
        Direction = "in",
        State = state,
        FilePath = destination
    };
}
