/*
 * Provides SQL Server CLR aggregates and file functions. The aggregates fold rows into a bitwise
 * AND or OR of integers, or into a single delimited string, and some variants drop duplicates or
 * sort. The StoredProcedures functions read, write, hash and size files on the server's disk and
 * build storage paths from a database setting. SQL Server drives each aggregate through Init, then
 * Accumulate per row, Merge across partial groups and Terminate; it uses Write and Read to carry
 * state between those steps. The file writers create a missing directory before writing, and the
 * hash functions share one SHA1 instance under a lock.
 */
using Microsoft.SqlServer.Server;
using System;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.Collections.Generic;

/// <summary>
/// Bitwise AND over int rows: a group with no non-null rows gives NULL. Dropping duplicates, NULLs
/// or reordering rows cannot change an AND, which is what the invariance flags declare. The
/// serialized state is a 4-byte int plus a 1-byte bool, five bytes, which fits MaxByteSize 8.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = true, IsInvariantToOrder = true, MaxByteSize = 8)]
public class GroupAndInt32 : IBinarySerialize
{
    /// <summary>
    /// Running AND of every non-null value seen so far; it starts with all bits set.
    /// </summary>
    private int intermediateResult;
    /// <summary>
    /// Tells "no non-null rows" apart from a real result, so an empty group gives NULL rather than
    /// -1.
    /// </summary>
    private bool hasValues;

    public void Init()
    {
        // -1 has every bit set, so it is the identity for AND: the first value v gives -1 & v = v.
        intermediateResult = -1;
        hasValues = false;
    }

    public void Accumulate(SqlInt32 value)
    {
        if (value.IsNull)
        {
            return;
        }
        // Example: values 6 (110) and 3 (011) give -1 & 6 = 6, then 6 & 3 = 2.
        intermediateResult &= value.Value;
        hasValues = true;
    }

    public void Merge(GroupAndInt32 other)
    {
        // An empty partial group is skipped; its -1 would not change the AND anyway, but skipping
        // it keeps hasValues false when both sides are empty.
        if (other.hasValues)
        {
            intermediateResult &= other.intermediateResult;
            hasValues = true;
        }
    }

    /// <summary>
    /// NULL when only NULLs or no rows were seen, otherwise the accumulated AND.
    /// </summary>
    public SqlInt32 Terminate()
    {
        if (hasValues)
        {
            return new SqlInt32(intermediateResult);
        }
        return SqlInt32.Null;
    }

    /// <summary>
    /// Must read the fields in the same order and types that Write emits them.
    /// </summary>
    public void Read(BinaryReader r)
    {
        intermediateResult = r.ReadInt32();
        hasValues = r.ReadBoolean();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult);
        w.Write(hasValues);
    }
}

/// <summary>
/// Same as GroupAndInt32 but over bigint; the state is 8 bytes plus a 1-byte bool, nine bytes,
/// under MaxByteSize 16.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = true, IsInvariantToOrder = true, MaxByteSize = 16)]
public class GroupAndInt64 : IBinarySerialize
{
    private Int64 intermediateResult;
    private bool hasValues;

    public void Init()
    {
        // All 64 bits set, the AND identity for long values.
        intermediateResult = -1;
        hasValues = false;
    }

    public void Accumulate(SqlInt64 value)
    {
        if (value.IsNull)
        {
            return;
        }
        intermediateResult &= value.Value;
        hasValues = true;
    }

    public void Merge(GroupAndInt64 other)
    {
        if (other.hasValues)
        {
            intermediateResult &= other.intermediateResult;
            hasValues = true;
        }
    }

    public SqlInt64 Terminate()
    {
        if (hasValues)
        {
            return new SqlInt64(intermediateResult);
        }
        return SqlInt64.Null;
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = r.ReadInt64();
        hasValues = r.ReadBoolean();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult);
        w.Write(hasValues);
    }
}

/// <summary>
/// Server-side file helpers exposed as SQL functions and procedures. Paths are used as given, so
/// they resolve on the SQL Server machine.
/// </summary>
public class StoredProcedures
{
	
    /// <summary>
    /// One SHA1 instance shared by every call in the app domain; both hash functions lock it
    /// because a hash object cannot serve concurrent calls.
    /// </summary>
    static SHA1 sha1 = SHA1.Create();

    /// <summary>
    /// Returns the whole file as bytes; with IgnoreErrors a missing or unreadable file gives NULL
    /// instead of an error.
    /// </summary>
    [SqlFunction]
    public static byte[] FileRead(string FileName, bool IgnoreErrors)
    {
        return ReadFileData(FileName, IgnoreErrors);
    }

    /// <summary>
    /// Directory.CreateDirectory also creates any missing parent folders and does nothing if the
    /// folder already exists.
    /// </summary>
    [SqlProcedure]
    public static void FileCreateDir(string Dir)
    {
        Directory.CreateDirectory(Dir);
    }

    /// <summary>
    /// Overwrites the whole file, creating its directory first if needed.
    /// </summary>
    [SqlProcedure]
    public static void FileWrite(string FileName, byte[] Data)
    {
        WriteFileData(FileName, Data);
    }

    /// <summary>
    /// Writes the file, then returns the 20-byte SHA1 of the bytes passed in. The hash is computed
    /// from Data in memory, not by reading the file back.
    /// </summary>
    [SqlFunction]
    public static byte[] FileWriteFnc(string FileName, byte[] Data)
    {
        WriteFileData(FileName, Data);
        return FileDataGetHashSha1(Data);
    }

    /// <summary>
    /// Returns 1 or 0 rather than bool so the result can be compared directly as an int in T-SQL.
    /// </summary>
    [SqlFunction]
    public static int FileExists(string FileName)
    {
        if (File.Exists(FileName))
        {
            return 1;
        } else
        {
            return 0;
        }
    }

    /// <summary>
    /// Deleting a file that is not there is a silent no-op.
    /// </summary>
    [SqlProcedure]
    public static void FileDelete(string FileName)
    {
        if (File.Exists(FileName))
        {
            File.Delete(FileName);
        }
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no byte-order mark, so the file holds only the encoded text.
    /// </summary>
    [SqlProcedure]
    public static void FileWriteString(string FileName, string Data)
    {
        WriteFileData(FileName, Encoding.UTF8.GetBytes(Data));
    }

    /// <summary>
    /// Builds a file from pieces sent in order: the first call passes FirstChunk = true, and every
    /// later call appends. Unlike FileWrite, this does not create the directory.
    /// </summary>
    [SqlProcedure]
    public static void FileWriteChunk(string FileName, byte[] Data, bool FirstChunk)
    {
        // Clears any old file so the first chunk starts a fresh file rather than appending to
        // stale content.
        if (FirstChunk)
        {
            File.Delete(FileName);
        }

        // Append mode creates the file when missing and positions at its end. FileShare.None
        // blocks other opens of the file while the chunk is written.
        using (FileStream Stream = new FileStream(FileName, FileMode.Append, FileAccess.Write, FileShare.None))
        {
            Stream.Write(Data, 0, Data.Length);
            Stream.Flush();
            Stream.Close();
        }
    }

    /// <summary>
    /// A missing file reports 0, the same as an empty file.
    /// </summary>
    [SqlFunction]
    public static long FileGetLength(string FileName)
    {
        if (!File.Exists(FileName))
        {
            return 0;
        }
        FileInfo fileInfo = new FileInfo(FileName);
        return fileInfo.Length;
    }

    /// <summary>
    /// Reads up to Length bytes starting at Offset, so callers can page through a large file
    /// alongside FileGetLength.
    /// </summary>
    [SqlFunction]
    public static byte[] FileReadChunk(string FileName, long Offset, int Length, bool IgnoreErrors)
    {
        if (!File.Exists(FileName))
        {
            // A missing file gives NULL whatever IgnoreErrors says. Only errors raised after the
            // file is opened are governed by that flag.
            return null;
        }

        using (FileStream Stream = File.OpenRead(FileName))
        {
            try
            {
                // Seeking past the end does not fail; the Read that follows then returns 0 bytes
                // and the result is an empty array.
                Stream.Seek(Offset, SeekOrigin.Begin);
                byte[] Buffer = new byte[Length];
                // Read may return fewer bytes than asked near the end of the file, so the buffer
                // is trimmed to the count read. Example: a 10-byte file with Offset 8 and Length 5
                // gives 2 bytes.
                Array.Resize(ref Buffer, Stream.Read(Buffer, 0, Length));

                return Buffer;

            }
            catch
            {
                // Rethrows with the original stack when errors are not being ignored.
                if (!IgnoreErrors)
                {
                    throw;
                }
                return null;
            }
        }
    }


    /// <summary>
    /// Builds a storage path as root\database\table\first five digits\eight-digit ID[_Tag]. It
    /// queries the current database through the context connection, which is why DataAccess is set
    /// to Read.
    /// </summary>
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static string FileBuildName(string Table, int ID, string Tag)
    {
        using (SqlConnection conn = new SqlConnection("context connection=true"))
        {
            conn.Open();
            // The root folder comes from the he.Settings row with Code 'FileDir'.
            string sql = "SELECT [Value] FROM he.Settings WHERE Code = 'FileDir'";
            SqlCommand cmd = new SqlCommand(sql, conn);
            object obj = cmd.ExecuteScalar();
            string Prefix;
            // Treats a missing row, a DB NULL, or a blank or whitespace value the same way and
            // falls back to a fixed default root.
            if (obj == null || obj == System.DBNull.Value || string.IsNullOrEmpty(obj.ToString().Trim()))
            {
                Prefix = @"C:\hedata";
            } else
            {
                Prefix = obj.ToString();
            }

            // Adds the current database name, so several databases sharing one root get separate
            // folders.
            Prefix = Path.Combine(Prefix, conn.Database);
            if (!string.IsNullOrEmpty(Table))
            {
                Prefix = Path.Combine(Prefix, Table);
            }
            // Pads the ID to 8 digits with leading zeros. Example: ID 123 gives "00000123". An ID
            // with more than 8 digits is left as is.
            string sID = ID.ToString();
            if (sID.Length < 8)
            {
                sID = (new string('0', 8 - sID.Length)) + sID;
            }

            // The first five characters form a bucket folder, so each bucket holds at most 1000
            // IDs. Example: 123 gives root\db\table\00000\00000123.
            Prefix = Path.Combine(Prefix, sID.Substring(0, 5));
            Prefix = Path.Combine(Prefix, sID);

            // The tag becomes a suffix on the last name part. Example: Tag "thumb" gives
            // ...\00000123_thumb.
            if (!string.IsNullOrEmpty(Tag))
            {
                Prefix = Prefix + "_" + Tag;
            }

            return Prefix;
        }
    }



    /// <summary>
    /// Returns the 20-byte SHA1 of the given bytes.
    /// </summary>
    [SqlFunction]
    public static byte[] FileDataGetHashSha1(byte[] FileData)
    {
        // Serializes use of the shared SHA1 instance across concurrent queries.
        lock (sha1)
        {
            return sha1.ComputeHash(FileData);
        }
    }


    /// <summary>
    /// Hashes a file's contents by streaming it. It returns NULL both for a missing file and for
    /// any read or hash error.
    /// </summary>
    [SqlFunction]
    public static byte[] FileGetHashSha1(string FileName)
    {
        if (!File.Exists(FileName))
        {
            return null;
        }

        try
        {
            // FileShare.ReadWrite lets the file be hashed even while another process holds it open
            // for writing.
            using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The lock is held for the whole streamed hash, so a large file blocks the other
                // hash calls until it finishes.
                lock (sha1)
                {
                    return sha1.ComputeHash(fs);
                }
            }
        }
        catch
        {
            // Узнать хеш файла не получилось
            return null;
        }
    }


    /// <summary>
    /// Callers pass a full path. A bare file name yields an empty directory name, which
    /// CreateDirectory rejects with an exception.
    /// </summary>
    static void CreateDirFromFileName(string FileName)
    {
        string Dir = Path.GetDirectoryName(FileName);
        if (Directory.Exists(Dir))
        {
            return;
        }
        Directory.CreateDirectory(Dir);
    }

    /// <summary>
    /// Shared by FileWrite, FileWriteFnc and FileWriteString: ensures the folder exists, then
    /// replaces any existing file.
    /// </summary>
    static void WriteFileData(string FileName, byte[] Data)
    {
        CreateDirFromFileName(FileName);
        File.WriteAllBytes(FileName, Data);
    }

    /// <summary>
    /// With IgnoreErrors, a missing file returns NULL early and any other failure is also turned
    /// into NULL. Without it, a missing file raises the usual file-not-found error.
    /// </summary>
    static byte[] ReadFileData(string FileName, bool IgnoreErrors)
    {
        try
        {
            if (IgnoreErrors && !File.Exists(FileName))
            {
                return null;
            }
            return File.ReadAllBytes(FileName);
        }
        catch
        {
            if (!IgnoreErrors)
            {
                throw;
            } else
            {
                return null;
            }
        }
    }


}

/// <summary>
/// Joins non-null strings in arrival order with an empty separator, so values are glued end to end.
/// Order and duplicates change the result, hence those flags are false. The serialized text must
/// fit within MaxByteSize of 8000 bytes.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class Concatenate : IBinarySerialize
{
    /// <summary>
    /// The separator is empty here, so the separator appends below add nothing; the sibling classes
    /// differ only in this value.
    /// </summary>
    protected const string sep = "";
    private StringBuilder intermediateResult;

    public void Init()
    {
        intermediateResult = new StringBuilder();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        // The separator goes in only once text exists, so there is none before the first value. An
        // empty first string leaves Length at 0, so the next value also gets no separator.
        if (intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(value.Value);
    }

    /// <summary>
    /// Joins another partial group's text after this one's, with one separator only when both sides
    /// are non-empty. The result follows whatever order the server merges partial groups in.
    /// </summary>
    public void Merge(Concatenate other)
    {
        if (intermediateResult.Length > 0 && other.intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(other.intermediateResult);
    }

    public SqlString Terminate()
    {
        // The null check covers an instance that was never initialised or read; an empty group
        // gives an empty string, not NULL.
        string output = intermediateResult == null ? "" : intermediateResult.ToString();
        return new SqlString(output);
    }

    /// <summary>
    /// BinaryReader.ReadString reads the length-prefixed string that Write produced, which rebuilds
    /// the builder.
    /// </summary>
    public void Read(BinaryReader r)
    {
        intermediateResult = new StringBuilder(r.ReadString());
    }

    /// <summary>
    /// Stores the whole joined text as one length-prefixed string; its size grows with every value
    /// added.
    /// </summary>
    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.ToString());
    }
}


/// <summary>
/// Same joining logic as Concatenate, with a single space between values. Example: "a", NULL, "b"
/// gives "a b".
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateSpace : IBinarySerialize
{
    protected const string sep = " ";
    private StringBuilder intermediateResult;

    public void Init()
    {
        intermediateResult = new StringBuilder();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        if (intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(value.Value);
    }

    public void Merge(ConcatenateSpace other)
    {
        if (intermediateResult.Length > 0 && other.intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(other.intermediateResult);
    }

    public SqlString Terminate()
    {
        string output = intermediateResult == null ? "" : intermediateResult.ToString();
        return new SqlString(output);
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = new StringBuilder(r.ReadString());
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.ToString());
    }
}


/// <summary>
/// Same joining logic with CR LF between values, so each value lands on its own line.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCrLf : IBinarySerialize
{
    protected const string sep = "\r\n";
    private StringBuilder intermediateResult;

    public void Init()
    {
        intermediateResult = new StringBuilder();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        if (intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(value.Value);
    }

    public void Merge(ConcatenateCrLf other)
    {
        if (intermediateResult.Length > 0 && other.intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(other.intermediateResult);
    }

    public SqlString Terminate()
    {
        string output = intermediateResult == null ? "" : intermediateResult.ToString();
        return new SqlString(output);
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = new StringBuilder(r.ReadString());
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.ToString());
    }
}


/// <summary>
/// Same joining logic with a comma and no space. Example: "x", "y" gives "x,y".
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateComma : IBinarySerialize
{
    private const string sep = ",";
    private StringBuilder intermediateResult;

    public void Init()
    {
        intermediateResult = new StringBuilder();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        if (intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(value.Value);
    }

    public void Merge(ConcatenateComma other)
    {
        if (intermediateResult.Length > 0 && other.intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(other.intermediateResult);
    }

    public SqlString Terminate()
    {
        string output = intermediateResult == null ? "" : intermediateResult.ToString();
        return new SqlString(output);
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = new StringBuilder(r.ReadString());
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.ToString());
    }
}


/// <summary>
/// Same joining logic with comma plus space. Example: "x", "y" gives "x, y".
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCommaSpace : IBinarySerialize
{
    protected const string sep = ", ";
    private StringBuilder intermediateResult;

    public void Init()
    {
        intermediateResult = new StringBuilder();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        if (intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(value.Value);
    }

    public void Merge(ConcatenateCommaSpace other)
    {
        if (intermediateResult.Length > 0 && other.intermediateResult.Length > 0)
        {
            intermediateResult.Append(sep);
        }

        intermediateResult.Append(other.intermediateResult);
    }

    public SqlString Terminate()
    {
        string output = intermediateResult == null ? "" : intermediateResult.ToString();
        return new SqlString(output);
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = new StringBuilder(r.ReadString());
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.ToString());
    }
}


/// <summary>
/// Comma-joined list of distinct non-null strings in first-seen order, where values that differ
/// only in letter case count as the same. The state is a list rather than a builder so that
/// duplicates can be checked before joining.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCommaNoDups : IBinarySerialize
{
    private const string sep = ",";
    private List<string> intermediateResult;

    public void Init()
    {
        intermediateResult = new List<string>();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        AddValue(value.Value);
    }

    /// <summary>
    /// Linear scan using String.Compare with ignoreCase, so the first spelling seen wins. Example:
    /// "Abc", "abc", "x" gives "Abc,x". The scan makes each add cost one compare per value already
    /// kept.
    /// </summary>
    private void AddValue(string value)
    {
        foreach (string s in intermediateResult)
        {
            if (String.Compare(s, value, true) == 0)
            {
                return;
            }
        }

        intermediateResult.Add(value);
    }

    /// <summary>
    /// Routes every value from the other group through the same duplicate check, so a value present
    /// in both partial groups appears once.
    /// </summary>
    public void Merge(ConcatenateCommaNoDups other)
    {
        foreach (string s in other.intermediateResult)
        {
            AddValue(s);
        }
    }

    /// <summary>
    /// NULL only if the list was never created; an empty group gives an empty string.
    /// </summary>
    public SqlString Terminate()
    {
        if (intermediateResult == null)
        {
            return SqlString.Null;
        }

        StringBuilder sb = new StringBuilder();

        // The counter i places the separator between items only, never before the first.
        int i = 0;
        foreach (string s in intermediateResult)
        {
            if (i > 0)
            {
                sb.Append(sep);
            }

            sb.Append(s);
            i++;
        }

        return new SqlString(sb.ToString());
    }

    /// <summary>
    /// Reads the count and then that many strings, mirroring Write's layout.
    /// </summary>
    public void Read(BinaryReader r)
    {
        int n = r.ReadInt32();
        intermediateResult = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            intermediateResult.Add(r.ReadString());
        }
    }

    /// <summary>
    /// Writes the item count first so Read knows how many length-prefixed strings follow.
    /// </summary>
    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.Count);
        foreach (string s in intermediateResult)
        {
            w.Write(s);
        }
    }
}


/// <summary>
/// Same as ConcatenateCommaNoDups but sorts the kept values in ascending order before joining.
/// Example: "b", "A", "a" keeps "b" and "A" and gives "A,b" under the default string comparer.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCommaNoDupsAsc : IBinarySerialize
{
    private const string sep = ",";
    private List<string> intermediateResult;

    public void Init()
    {
        intermediateResult = new List<string>();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        AddValue(value.Value);
    }

    private void AddValue(string value)
    {
        foreach (string s in intermediateResult)
        {
            if (String.Compare(s, value, true) == 0)
            {
                return;
            }
        }

        intermediateResult.Add(value);
    }

    public void Merge(ConcatenateCommaNoDupsAsc other)
    {
        foreach (string s in other.intermediateResult)
        {
            AddValue(s);
        }
    }

    public SqlString Terminate()
    {
        if (intermediateResult == null)
        {
            return SqlString.Null;
        }

        // List.Sort uses the default culture-aware string comparison; sorting in Terminate makes
        // the output independent of arrival and merge order.
        intermediateResult.Sort();

        StringBuilder sb = new StringBuilder();

        int i = 0;
        foreach (string s in intermediateResult)
        {
            if (i > 0)
            {
                sb.Append(sep);
            }

            sb.Append(s);
            i++;
        }

        return new SqlString(sb.ToString());
    }

    public void Read(BinaryReader r)
    {
        int n = r.ReadInt32();
        intermediateResult = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            intermediateResult.Add(r.ReadString());
        }
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.Count);
        foreach (string s in intermediateResult)
        {
            w.Write(s);
        }
    }
}


/// <summary>
/// Case-insensitive distinct values, sorted ascending and joined with CR LF, giving one value per
/// line.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCrLfNoDupsAsc : IBinarySerialize
{
    private const string sep = "\r\n";
    private List<string> intermediateResult;

    public void Init()
    {
        intermediateResult = new List<string>();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        AddValue(value.Value);
    }

    private void AddValue(string value)
    {
        foreach (string s in intermediateResult)
        {
            if (String.Compare(s, value, true) == 0)
            {
                return;
            }
        }

        intermediateResult.Add(value);
    }

    public void Merge(ConcatenateCrLfNoDupsAsc other)
    {
        foreach (string s in other.intermediateResult)
        {
            AddValue(s);
        }
    }

    public SqlString Terminate()
    {
        if (intermediateResult == null)
        {
            return SqlString.Null;
        }

        intermediateResult.Sort();

        StringBuilder sb = new StringBuilder();

        int i = 0;
        foreach (string s in intermediateResult)
        {
            if (i > 0)
            {
                sb.Append(sep);
            }

            sb.Append(s);
            i++;
        }

        return new SqlString(sb.ToString());
    }

    public void Read(BinaryReader r)
    {
        int n = r.ReadInt32();
        intermediateResult = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            intermediateResult.Add(r.ReadString());
        }
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.Count);
        foreach (string s in intermediateResult)
        {
            w.Write(s);
        }
    }
}


/// <summary>
/// Sorted ascending and joined with comma plus space, keeping duplicates. Example: "b", "a", "b"
/// gives "a, b, b".
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCommaSpaceAsc : IBinarySerialize
{
    private const string sep = ", ";
    private List<string> intermediateResult;

    public void Init()
    {
        intermediateResult = new List<string>();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        AddValue(value.Value);
    }

    /// <summary>
    /// No duplicate check here, unlike the NoDups variants; every non-null value is kept.
    /// </summary>
    private void AddValue(string value)
    {
        intermediateResult.Add(value);
    }

    public void Merge(ConcatenateCommaSpaceAsc other)
    {
        foreach (string s in other.intermediateResult)
        {
            AddValue(s);
        }
    }

    public SqlString Terminate()
    {
        if (intermediateResult == null)
        {
            return SqlString.Null;
        }

        intermediateResult.Sort();

        StringBuilder sb = new StringBuilder();

        int i = 0;
        foreach (string s in intermediateResult)
        {
            if (i > 0)
            {
                sb.Append(sep);
            }

            sb.Append(s);
            i++;
        }

        return new SqlString(sb.ToString());
    }

    public void Read(BinaryReader r)
    {
        int n = r.ReadInt32();
        intermediateResult = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            intermediateResult.Add(r.ReadString());
        }
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.Count);
        foreach (string s in intermediateResult)
        {
            w.Write(s);
        }
    }
}


/// <summary>
/// Case-insensitive distinct values, sorted ascending and joined with comma plus space. Example:
/// "b", "a", "B" gives "a, b".
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8000)]
public class ConcatenateCommaSpaceNoDupsAsc : IBinarySerialize
{
    private const string sep = ", ";
    private List<string> intermediateResult;

    public void Init()
    {
        intermediateResult = new List<string>();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        AddValue(value.Value);
    }

    private void AddValue(string value)
    {
        foreach (string s in intermediateResult)
        {
            if (String.Compare(s, value, true) == 0)
            {
                return;
            }
        }

        intermediateResult.Add(value);
    }

    public void Merge(ConcatenateCommaSpaceNoDupsAsc other)
    {
        foreach (string s in other.intermediateResult)
        {
            AddValue(s);
        }
    }

    public SqlString Terminate()
    {
        if (intermediateResult == null)
        {
            return SqlString.Null;
        }

        intermediateResult.Sort();

        StringBuilder sb = new StringBuilder();

        int i = 0;
        foreach (string s in intermediateResult)
        {
            if (i > 0)
            {
                sb.Append(sep);
            }

            sb.Append(s);
            i++;
        }

        return new SqlString(sb.ToString());
    }

    public void Read(BinaryReader r)
    {
        int n = r.ReadInt32();
        intermediateResult = new List<string>(n);
        for (int i = 0; i < n; i++)
        {
            intermediateResult.Add(r.ReadString());
        }
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult.Count);
        foreach (string s in intermediateResult)
        {
            w.Write(s);
        }
    }
}



/// <summary>
/// Bitwise OR over int rows; a group with no non-null rows gives NULL. The state is a 4-byte int
/// plus a 1-byte bool, within MaxByteSize 8.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 8)]
public class GroupOrInt32 : IBinarySerialize
{
    private int intermediateResult;
    private bool hasValues;

    public void Init()
    {
        // 0 has no bits set, so it is the identity for OR: the first value v gives 0 | v = v.
        intermediateResult = 0;
        hasValues = false;
    }

    public void Accumulate(SqlInt32 value)
    {
        if (value.IsNull)
        {
            return;
        }
        // Example: values 4 (100) and 1 (001) give 0 | 4 = 4, then 4 | 1 = 5.
        intermediateResult |= value.Value;
        hasValues = true;
    }

    public void Merge(GroupOrInt32 other)
    {
        if (other.hasValues)
        {
            intermediateResult |= other.intermediateResult;
            hasValues = true;
        }
    }

    public SqlInt32 Terminate()
    {
        if (hasValues)
        {
            return new SqlInt32(intermediateResult);
        } else
        {
            return SqlInt32.Null;
        }
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = r.ReadInt32();
        hasValues = r.ReadBoolean();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult);
        w.Write(hasValues);
    }
}

/// <summary>
/// Same as GroupOrInt32 but over bigint; the state is 8 bytes plus a 1-byte bool, within
/// MaxByteSize 16.
/// </summary>
[Serializable]
[SqlUserDefinedAggregateAttribute(Format.UserDefined, IsInvariantToNulls = true, IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = 16)]
public class GroupOrInt64 : IBinarySerialize
{
    private Int64 intermediateResult;
    private bool hasValues;

    public void Init()
    {
        // 0 as the OR identity for long values; hasValues still decides between NULL and a result.
        intermediateResult = 0;
        hasValues = false;
    }

    public void Accumulate(SqlInt64 value)
    {
        if (value.IsNull)
        {
            return;
        }
        intermediateResult |= value.Value;
        hasValues = true;
    }

    public void Merge(GroupOrInt64 other)
    {
        if (other.hasValues)
        {
            intermediateResult |= other.intermediateResult;
            hasValues = true;
        }
    }

    public SqlInt64 Terminate()
    {
        if (hasValues)
        {
            return new SqlInt64(intermediateResult);
        }
        else
        {
            return SqlInt64.Null;
        }
    }

    public void Read(BinaryReader r)
    {
        intermediateResult = r.ReadInt64();
        hasValues = r.ReadBoolean();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(intermediateResult);
        w.Write(hasValues);
    }
}
