using Xunit;

namespace CysaLix.Tests;

public class SessionDisplayTests
{
    [Fact]
    public void CodeIsShownGroupedAndTypedFormsCleanToTheSameDigits()
    {
        Assert.Equal("123-456", IDFormat.Format("123456"));
        // Upper-cased and grouped 3-3-3; only the first nine characters are kept.
        Assert.Equal("ABC-123-45X", IDFormat.Format("abc12345xyz"));
        Assert.Equal("123456789", IDFormat.Clean(" 123-456 789 "));
        // The non-ASCII letter and the dash are dropped.
        Assert.Equal("AB", IDFormat.Clean("aé-b"));
    }

    [Fact]
    public void PasswordIsShownGroupedAndTypedFormsNormalizeOnlyWhenGenerated()
    {
        Assert.Equal("ABCD-2345", OneTimePassword.Display("abcd2345"));
        // A five-character string is not grouped.
        Assert.Equal("short", OneTimePassword.Display("short"));
        Assert.Equal("ABCD2345", OneTimePassword.Normalize(" ABCD-2345 "));
        Assert.Equal("ABCD2345", OneTimePassword.Normalize("ABCD 2345"));
        // A chosen password in lower case or with other characters stays as typed.
        Assert.Equal("abcd-2345", OneTimePassword.Normalize("abcd-2345"));
        Assert.Equal("Secret!-123", OneTimePassword.Normalize(" Secret!-123 "));
        var made = OneTimePassword.Make();
        // A generated password survives display and typing back unchanged.
        Assert.Equal(made, OneTimePassword.Normalize(OneTimePassword.Display(made)));
    }

    [Fact]
    public void FramePackedIntoPiecesComesBackWhole()
    {
        var payload = new byte[40_000];
        new Random(7).NextBytes(payload);
        var pieces = MediaAssembly.Pack(payload, 5);
        Assert.Equal(3, pieces.Count);
        var assembly = new MediaAssembly();
        // Pieces may come in any order; Push returns null until the last missing one arrives.
        Assert.Null(assembly.Push(pieces[2]));
        Assert.Null(assembly.Push(pieces[0]));
        Assert.Equal(payload, assembly.Push(pieces[1]));
    }

    [Fact]
    public void LatePieceOfAnOlderFrameIsDroppedAndKeepsTheNewerFrame()
    {
        var older = MediaAssembly.Pack(new byte[20_000], 65535);
        var newer = new byte[20_000];
        newer[0] = 42;
        var pieces = MediaAssembly.Pack(newer, 2);
        var assembly = new MediaAssembly();
        Assert.Null(assembly.Push(pieces[0]));
        // Frame 65535 is older than 2 across the wrap, so its piece neither completes nor wipes.
        Assert.Null(assembly.Push(older[0]));
        Assert.Null(assembly.Push(older[1]));
        // The newer frame still completes after the stale pieces.
        Assert.Equal(newer, assembly.Push(pieces[1]));
    }
}
