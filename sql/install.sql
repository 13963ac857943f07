-- Registers the SelleRex assembly and all its objects in the current database (run with sqlcmd):
-- sqlcmd -S <server> -d <database> -i sql/install.sql -v AssemblyPath="<folder>\SelleRex.dll"

CREATE ASSEMBLY SelleRex FROM '$(AssemblyPath)' WITH PERMISSION_SET = UNSAFE
GO

CREATE AGGREGATE dbo.GroupAndInt32 (@value int) RETURNS int EXTERNAL NAME SelleRex.GroupAndInt32
GO
CREATE AGGREGATE dbo.GroupAndInt64 (@value bigint) RETURNS bigint EXTERNAL NAME SelleRex.GroupAndInt64
GO
CREATE AGGREGATE dbo.GroupOrInt32 (@value int) RETURNS int EXTERNAL NAME SelleRex.GroupOrInt32
GO
CREATE AGGREGATE dbo.GroupOrInt64 (@value bigint) RETURNS bigint EXTERNAL NAME SelleRex.GroupOrInt64
GO
CREATE AGGREGATE dbo.Concatenate (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.Concatenate
GO
CREATE AGGREGATE dbo.ConcatenateSpace (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateSpace
GO
CREATE AGGREGATE dbo.ConcatenateCrLf (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCrLf
GO
CREATE AGGREGATE dbo.ConcatenateComma (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateComma
GO
CREATE AGGREGATE dbo.ConcatenateCommaSpace (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCommaSpace
GO
CREATE AGGREGATE dbo.ConcatenateCommaNoDups (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCommaNoDups
GO
CREATE AGGREGATE dbo.ConcatenateCommaNoDupsAsc (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCommaNoDupsAsc
GO
CREATE AGGREGATE dbo.ConcatenateCrLfNoDupsAsc (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCrLfNoDupsAsc
GO
CREATE AGGREGATE dbo.ConcatenateCommaSpaceAsc (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCommaSpaceAsc
GO
CREATE AGGREGATE dbo.ConcatenateCommaSpaceNoDupsAsc (@value nvarchar(4000)) RETURNS nvarchar(4000) EXTERNAL NAME SelleRex.ConcatenateCommaSpaceNoDupsAsc
GO

CREATE FUNCTION dbo.FileRead (@FileName nvarchar(4000), @IgnoreErrors bit) RETURNS varbinary(max) AS EXTERNAL NAME SelleRex.StoredProcedures.FileRead
GO
CREATE FUNCTION dbo.FileWriteFnc (@FileName nvarchar(4000), @Data varbinary(max)) RETURNS varbinary(max) AS EXTERNAL NAME SelleRex.StoredProcedures.FileWriteFnc
GO
CREATE FUNCTION dbo.FileExists (@FileName nvarchar(4000)) RETURNS int AS EXTERNAL NAME SelleRex.StoredProcedures.FileExists
GO
CREATE FUNCTION dbo.FileGetLength (@FileName nvarchar(4000)) RETURNS bigint AS EXTERNAL NAME SelleRex.StoredProcedures.FileGetLength
GO
CREATE FUNCTION dbo.FileReadChunk (@FileName nvarchar(4000), @Offset bigint, @Length int, @IgnoreErrors bit) RETURNS varbinary(max) AS EXTERNAL NAME SelleRex.StoredProcedures.FileReadChunk
GO
CREATE FUNCTION dbo.FileBuildName (@Table nvarchar(4000), @ID int, @Tag nvarchar(4000)) RETURNS nvarchar(4000) AS EXTERNAL NAME SelleRex.StoredProcedures.FileBuildName
GO
CREATE FUNCTION dbo.FileDataGetHashSha1 (@FileData varbinary(max)) RETURNS varbinary(max) AS EXTERNAL NAME SelleRex.StoredProcedures.FileDataGetHashSha1
GO
CREATE FUNCTION dbo.FileGetHashSha1 (@FileName nvarchar(4000)) RETURNS varbinary(max) AS EXTERNAL NAME SelleRex.StoredProcedures.FileGetHashSha1
GO

CREATE PROCEDURE dbo.FileCreateDir @Dir nvarchar(4000) AS EXTERNAL NAME SelleRex.StoredProcedures.FileCreateDir
GO
CREATE PROCEDURE dbo.FileWrite @FileName nvarchar(4000), @Data varbinary(max) AS EXTERNAL NAME SelleRex.StoredProcedures.FileWrite
GO
CREATE PROCEDURE dbo.FileDelete @FileName nvarchar(4000) AS EXTERNAL NAME SelleRex.StoredProcedures.FileDelete
GO
CREATE PROCEDURE dbo.FileWriteString @FileName nvarchar(4000), @Data nvarchar(4000) AS EXTERNAL NAME SelleRex.StoredProcedures.FileWriteString
GO
CREATE PROCEDURE dbo.FileWriteChunk @FileName nvarchar(4000), @Data varbinary(max), @FirstChunk bit AS EXTERNAL NAME SelleRex.StoredProcedures.FileWriteChunk
GO

-- Read by dbo.FileBuildName: the row Code = 'FileDir' holds the root folder of stored files.
CREATE SCHEMA he
GO
CREATE TABLE he.Settings (Code varchar(50) NOT NULL PRIMARY KEY, [Value] nvarchar(4000) NULL)
GO
