using Mono.Data.Sqlite;
using SqlServer;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Each job of SelleRex through the SQL Server stand-in, which binds dbo.<Name> through sql/install.sql.
public class JobTests : IDisposable
{
    private static readonly string InstallSql = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.sql"));
    /// <summary>
    /// A new GUID for each instance keeps tests that run in parallel out of each other's files.
    /// </summary>
    private readonly string Dir = Path.Combine(Path.GetTempPath(), "SelleRex.Tests." + Guid.NewGuid().ToString("N"));

    public JobTests()
    {
        Directory.CreateDirectory(Dir);
    }

    public void Dispose()
    {
        // Environment variables are process-wide, so a CONTEXT_DATABASE left set here would reach
        // every later test.
        Environment.SetEnvironmentVariable("CONTEXT_DATABASE", null);
        Directory.Delete(Dir, true);
    }

    private string At(string Name)
    {
        return Path.Combine(Dir, Name);
    }

    [Fact]
    public void BitwiseAndOfAGroup()
    {
        // 12 is 1100 and 10 is 1010, so AND gives 1000, that is 8, and the NULL is skipped. With
        // three values, 12 goes to one half and NULL and 10 to the other, so the merge is
        // exercised.
        Assert.Equal("8", Program.Run("dbo.GroupAndInt32", "12", "NULL", "10"));
        // 12884901888 is 3·2^32 and 4294967297 is 2^32+1, so only bit 32 is common and the result
        // is 2^32; an aggregate that kept only 32 bits would lose it.
        Assert.Equal("4294967296", Program.Run("dbo.GroupAndInt64", "12884901888", "4294967297"));
    }

    [Fact]
    public void BitwiseOrOfAGroup()
    {
        // 1 | 2 | 8 gives 11, with the NULL skipped.
        Assert.Equal("11", Program.Run("dbo.GroupOrInt32", "1", "2", "NULL", "8"));
        // 2^32 | 1 needs the high word kept, as in the AND case.
        Assert.Equal("4294967297", Program.Run("dbo.GroupOrInt64", "4294967296", "1"));
    }

    [Theory]
    [InlineData("dbo.GroupAndInt32")]
    [InlineData("dbo.GroupAndInt64")]
    [InlineData("dbo.GroupOrInt32")]
    [InlineData("dbo.GroupOrInt64")]
    public void BitwiseOfNullsOrNoRowsIsNull(string Name)
    {
        // No rows and only NULLs both give NULL, not 0 for AND or OR.
        Assert.Equal("NULL", Program.Run(Name));
        Assert.Equal("NULL", Program.Run(Name, "NULL", "NULL"));
    }

    [Theory]
    [InlineData("dbo.Concatenate", "abc")]
    [InlineData("dbo.ConcatenateSpace", "a b c")]
    [InlineData("dbo.ConcatenateCrLf", "a\r\nb\r\nc")]
    [InlineData("dbo.ConcatenateComma", "a,b,c")]
    [InlineData("dbo.ConcatenateCommaSpace", "a, b, c")]
    public void JoinsInOrderWithItsSeparator(string Name, string Expected)
    {
        // With four values, a and NULL go to the first half and b and c to the second, so the
        // result also checks that the merge appends in arrival order and that a skipped NULL
        // leaves no separator.
        Assert.Equal(Expected, Program.Run(Name, "a", "NULL", "b", "c"));
    }

    [Fact]
    public void JoinsWithNoStraySeparatorWhenAPartOfTheGroupIsEmpty()
    {
        // With two values, one goes to each half, so a NULL on either side of the merge must not
        // leave a leading or trailing comma; no values at all gives an empty string, unlike the
        // NULL of the bitwise aggregates.
        Assert.Equal("a", Program.Run("dbo.ConcatenateComma", "NULL", "a"));
        Assert.Equal("a", Program.Run("dbo.ConcatenateComma", "a", "NULL"));
        Assert.Equal("", Program.Run("dbo.ConcatenateComma"));
    }

    [Fact]
    public void JoinsDistinctInArrivalOrderKeepingTheFirstSpelling()
    {
        // a and B count as duplicates of A and b despite case, and the first spelling seen is
        // kept; a, B and c fall in the second half, so duplicates must be found across the merge
        // too.
        Assert.Equal("b,A,c", Program.Run("dbo.ConcatenateCommaNoDups", "b", "A", "a", "B", "c"));
    }

    [Theory]
    [InlineData("dbo.ConcatenateCommaNoDupsAsc", "A,b,c")]
    [InlineData("dbo.ConcatenateCrLfNoDupsAsc", "A\r\nb\r\nc")]
    [InlineData("dbo.ConcatenateCommaSpaceNoDupsAsc", "A, b, c")]
    public void JoinsDistinctSorted(string Name, string Expected)
    {
        // As in the unsorted case, A and b are kept over the later a and B, and the NULL is
        // dropped before sorting.
        Assert.Equal(Expected, Program.Run(Name, "c", "A", "b", "NULL", "a", "B"));
    }

    [Fact]
    public void JoinsAllSorted()
    {
        // Without NoDups the repeated b is kept twice; only the NULL is dropped.
        Assert.Equal("a, b, b, c", Program.Run("dbo.ConcatenateCommaSpaceAsc", "c", "b", "NULL", "a", "b"));
    }

    [Fact]
    public void WritesFilesCreatingTheirFolder()
    {
        // Run gives null only for a procedure, so Assert.Null also checks that FileWrite and
        // FileWriteString are bound as procedures; the folders a/b and c do not exist beforehand.
        Assert.Null(Program.Run("dbo.FileWrite", At("a/b/one.bin"), "0x0102FF"));
        Assert.Null(Program.Run("dbo.FileWriteString", At("c/two.txt"), "abc"));
        // The Cyrillic text must be written in an encoding that File.ReadAllText reads back
        // unchanged.
        Assert.Null(Program.Run("dbo.FileWriteString", At("c/ru.txt"), "абв"));
        // FileWriteFnc is the function form: it writes 0x616263, read back below as abc, and gives
        // the SHA-1 of it, the same value HashesAFileAndData expects for abc.
        Assert.Equal("0xA9993E364706816ABA3E25717850C26C9CD0D89D", Program.Run("dbo.FileWriteFnc", At("d/three.txt"), "0x616263"));
        Assert.Equal(new byte[] { 1, 2, 255 }, File.ReadAllBytes(At("a/b/one.bin")));
        Assert.Equal("abc", File.ReadAllText(At("c/two.txt")));
        Assert.Equal("абв", File.ReadAllText(At("c/ru.txt")));
        Assert.Equal("abc", File.ReadAllText(At("d/three.txt")));
    }

    [Fact]
    public void ReadsAFileOrNullOrTheErrorWhenItIsMissing()
    {
        File.WriteAllBytes(At("f.bin"), new byte[] { 0x41, 0x42 });
        // The second argument becomes a bool: 1 turns a missing file into NULL, 0 lets
        // FileNotFoundException through.
        Assert.Equal("0x4142", Program.Run("dbo.FileRead", At("f.bin"), "0"));
        Assert.Equal("NULL", Program.Run("dbo.FileRead", At("none"), "1"));
        Assert.Throws<FileNotFoundException>(() => Program.Run("dbo.FileRead", At("none"), "0"));
    }

    [Fact]
    public void MovesAFileInChunks()
    {
        // A final length of 5 and the chunks read below show that flag 1 starts the file over and
        // flag 0 appends. 0909 is replaced by 010203, then 0405 is appended, giving 0102030405.
        Program.Run("dbo.FileWriteChunk", At("big.bin"), "0x0909", "1");
        Program.Run("dbo.FileWriteChunk", At("big.bin"), "0x010203", "1");
        Program.Run("dbo.FileWriteChunk", At("big.bin"), "0x0405", "0");
        Assert.Equal("5", Program.Run("dbo.FileGetLength", At("big.bin")));
        // Offset 2 and length 3 give bytes 2 to 4 of 0102030405.
        Assert.Equal("0x030405", Program.Run("dbo.FileReadChunk", At("big.bin"), "2", "3", "0"));
        // Offset 3 asks for 4 bytes but only 2 remain, so a short chunk comes back rather than an
        // error.
        Assert.Equal("0x0405", Program.Run("dbo.FileReadChunk", At("big.bin"), "3", "4", "0"));
    }

    [Fact]
    public void ChunksOfAMissingFileAreEmpty()
    {
        // A missing file is not an error here: its length is 0, and its chunk and its hash are
        // NULL.
        Assert.Equal("0", Program.Run("dbo.FileGetLength", At("none")));
        Assert.Equal("NULL", Program.Run("dbo.FileReadChunk", At("none"), "0", "3", "1"));
        Assert.Equal("NULL", Program.Run("dbo.FileGetHashSha1", At("none")));
    }

    [Fact]
    public void TestsDeletesAndCreatesFilesAndFolders()
    {
        Program.Run("dbo.FileCreateDir", At("new/dir"));
        Assert.True(Directory.Exists(At("new/dir")));
        File.WriteAllText(At("new/dir/x"), "x");
        Assert.Equal("1", Program.Run("dbo.FileExists", At("new/dir/x")));
        Program.Run("dbo.FileDelete", At("new/dir/x"));
        Assert.Equal("0", Program.Run("dbo.FileExists", At("new/dir/x")));
        // Deleting a file that is already gone must not throw, or the test fails here.
        Program.Run("dbo.FileDelete", At("new/dir/x"));
    }

    [Fact]
    public void HashesAFileAndData()
    {
        File.WriteAllText(At("abc.txt"), "abc");
        Assert.Equal("0xA9993E364706816ABA3E25717850C26C9CD0D89D", Program.Run("dbo.FileGetHashSha1", At("abc.txt")));
        Assert.Equal("0xA9993E364706816ABA3E25717850C26C9CD0D89D", Program.Run("dbo.FileDataGetHashSha1", "0x616263"));
        // 1 << 22 is 4 MiB of zeros. The result of one call is the reference that four concurrent
        // calls on the same file must each match.
        File.WriteAllBytes(At("big.bin"), new byte[1 << 22]);
        string Expected = Program.Run("dbo.FileGetHashSha1", At("big.bin"));
        string[] Hashes = new string[4];
        Thread[] Sessions = new Thread[4];
        for (int i = 0; i < Sessions.Length; i++)
        {
            // A for loop shares one i across iterations, so each lambda captures its own copy to
            // write its own slot.
            int Session = i;
            Sessions[i] = new Thread(() => Hashes[Session] = Program.Run("dbo.FileGetHashSha1", At("big.bin")));
            Sessions[i].Start();
        }
        foreach (Thread Session in Sessions)
        {
            Session.Join();
        }
        Assert.All(Hashes, Hash => Assert.Equal(Expected, Hash));
    }

    [Fact]
    public void BuildsAStoredFilesPathFromTheFileDirSetting()
    {
        // The stub's SqlConnection takes the database name from this file, so Shop appears in
        // every path built below.
        Environment.SetEnvironmentVariable("CONTEXT_DATABASE", At("Shop.db"));
        using (SqliteConnection Connection = new SqliteConnection("Data Source=:memory:"))
        {
            Connection.Open();
            SqliteCommand Command = new SqliteCommand("ATTACH DATABASE @FileName AS he", Connection);
            Command.Parameters.AddWithValue("@FileName", At("Shop.db"));
            Command.ExecuteNonQuery();
            // Without Singleline the match stops at the line end, so the CREATE TABLE for
            // he.Settings in install.sql must fit on one line.
            new SqliteCommand(Regex.Match(InstallSql, @"CREATE TABLE he\.Settings .*").Value, Connection).ExecuteNonQuery();
            // With no FileDir row, the root C:\hedata is used. 123 is padded to eight digits as
            // 00000123 and sorted into folder 00000, and the extension follows an underscore.
            Assert.Equal(Path.Combine(@"C:\hedata", "Shop", "Orders", "00000", "00000123_pdf"), Program.Run("dbo.FileBuildName", "Orders", "123", "pdf"));

            Command = new SqliteCommand("INSERT INTO he.Settings (Code, [Value]) VALUES (@Code, @Value)", Connection);
            Command.Parameters.AddWithValue("@Code", "FileDir");
            Command.Parameters.AddWithValue("@Value", At("files"));
            Command.ExecuteNonQuery();
        }
        // The row is inserted through this connection into the attached file, so later calls,
        // which open their own connections, see it.
        Assert.Equal(At("files/Shop/Orders/00000/00000123_pdf"), Program.Run("dbo.FileBuildName", "Orders", "123", "pdf"));
        // 123456789 already has more than eight digits, so it is not padded; its folder 12345 is
        // its first five digits, as 00000 is of 00000123. An empty extension adds no underscore.
        Assert.Equal(At("files/Shop/Orders/12345/123456789"), Program.Run("dbo.FileBuildName", "Orders", "123456789", ""));
        // An empty first argument drops that folder level, and a NULL extension acts like an empty
        // one.
        Assert.Equal(At("files/Shop/00000/00000042"), Program.Run("dbo.FileBuildName", "", "42", "NULL"));
    }

    [Fact]
    public void InstallScriptRegistersEveryAggregateFunctionAndProcedure()
    {
        int Objects = 0;
        foreach (Type Class in typeof(StoredProcedures).Assembly.GetTypes())
        {
            if (Class.IsDefined(typeof(Microsoft.SqlServer.Server.SqlUserDefinedAggregateAttribute), false))
            {
                // With Multiline, $ requires the aggregate's EXTERNAL NAME to end its line and to
                // name the class alone, in assembly SelleRex.
                Assert.Single(Regex.Matches(InstallSql, @"CREATE AGGREGATE dbo\." + Class.Name + @" .*EXTERNAL NAME SelleRex\." + Class.Name + "$", RegexOptions.Multiline));
                Objects++;
            }
        }
        foreach (System.Reflection.MethodInfo Method in typeof(StoredProcedures).GetMethods())
        {
            string Kind = Method.IsDefined(typeof(Microsoft.SqlServer.Server.SqlFunctionAttribute), false) ? "FUNCTION"
                : Method.IsDefined(typeof(Microsoft.SqlServer.Server.SqlProcedureAttribute), false) ? "PROCEDURE" : null;
            if (Kind != null)
            {
                // Functions and procedures must be bound as StoredProcedures.<method>, each
                // exactly once.
                Assert.Single(Regex.Matches(InstallSql, "CREATE " + Kind + @" dbo\." + Method.Name + @" .*EXTERNAL NAME SelleRex\.StoredProcedures\." + Method.Name + "$", RegexOptions.Multiline));
                Objects++;
            }
        }
        // Adding or removing an aggregate, function or procedure means changing this count, so a
        // lost attribute or a missing CREATE shows up here.
        Assert.Equal(27, Objects);
        // The assembly name here must also be the one every EXTERNAL NAME uses, since Program.Run
        // resolves types only when the two agree.
        Assert.Matches(@"CREATE ASSEMBLY SelleRex FROM '\$\(AssemblyPath\)' WITH PERMISSION_SET = UNSAFE", InstallSql);
    }
}
