-- Schema of the pipeline track database (T-SQL, SQL Server), with the reference rows the
-- library relies on. Run on a new, empty database:  sqlcmd -S <server> -d <database> -i schema.sql
-- Versioned tables keep every version of a row: [created] and [deleted] hold TRANSACTIONS ids.

CREATE TABLE [dbo].[TRANSACTIONS] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [created_by] nvarchar(50) NULL,
    [note] nvarchar(max) NULL,
    [trans_date] datetime NOT NULL DEFAULT GETDATE()
)
GO

CREATE TABLE [dbo].[SETTINGS] (
    [id] nvarchar(100) NOT NULL PRIMARY KEY,
    [value] nvarchar(max) NULL
)
GO

CREATE TABLE [dbo].[DATA_TYPES] (
    [id] int NOT NULL PRIMARY KEY,
    [type_name] nvarchar(50) NOT NULL,
    [description] nvarchar(255) NULL
)
GO

-- code tables (named in RELATIONS)
CREATE TABLE [dbo].[NEVL_ATMERO_KOD] ([kod] int NOT NULL PRIMARY KEY, [nev] nvarchar(120) NOT NULL)
GO
CREATE TABLE [dbo].[SZALL_KOZEG_KOD] ([kod] int NOT NULL PRIMARY KEY, [nev] nvarchar(120) NOT NULL)
GO
CREATE TABLE [dbo].[NYOMAS_KOD] ([kod] int NOT NULL PRIMARY KEY, [nev] nvarchar(120) NOT NULL)
GO
CREATE TABLE [dbo].[DOCTYPE_KOD] ([kod] int NOT NULL PRIMARY KEY, [nev] nvarchar(120) NOT NULL)
GO

-- tracks (nyomvonalak) and remote cables (távkábelek): one row a version
CREATE TABLE [dbo].[TRACKS] (
    [id] int NOT NULL,
    [nev] nvarchar(100) NULL,
    [hosszu_nev] nvarchar(255) NULL,
    [nevl_atmero_fk] int NULL,
    [szall_kozeg_fk] int NULL,
    [terv_nyomas_fk] int NULL,
    [eng_nyomas_fk] int NULL,
    [eng_erv] datetime NULL,
    [uzem_ido] int NULL,
    [megj] nvarchar(max) NULL,
    [telepulesek] nvarchar(max) NULL,
    [created] int NOT NULL,
    [deleted] int NULL,
    PRIMARY KEY ([id], [created])
)
GO

CREATE TABLE [dbo].[TAVKABEL] (
    [id] int NOT NULL,
    [nev] nvarchar(100) NULL,
    [megj] nvarchar(max) NULL,
    [telepulesek] nvarchar(max) NULL,
    [created] int NOT NULL,
    [deleted] int NULL,
    PRIMARY KEY ([id], [created])
)
GO

CREATE TABLE [dbo].[TRACK_LOCK] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [track_id] int NOT NULL,
    [user_name] nvarchar(50) NOT NULL,
    [lock_time] datetime NOT NULL DEFAULT GETDATE(),
    [unlock_time] datetime NULL,
    [lockstate_kod] int NOT NULL DEFAULT 0
)
GO

CREATE TABLE [dbo].[TAVKABEL_LOCK] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [tavkabel_id] int NOT NULL,
    [user_name] nvarchar(50) NOT NULL,
    [lock_time] datetime NOT NULL DEFAULT GETDATE(),
    [unlock_time] datetime NULL,
    [lockstate_kod] int NOT NULL DEFAULT 0
)
GO

-- geometry features: GFEATURES names each feature table and its code in the link tables
CREATE TABLE [dbo].[GFEATURES] (
    [id] int NOT NULL PRIMARY KEY,
    [table_name] nvarchar(128) NOT NULL,
    [description] nvarchar(255) NULL
)
GO

CREATE TABLE [dbo].[GFEATURES_LINE_LAYER] (
    [id] int NOT NULL PRIMARY KEY,
    [feature_table] int NOT NULL,
    [layer] nvarchar(100) NULL
)
GO

CREATE TABLE [dbo].[GFEATURES_SID] (
    [id] int NOT NULL PRIMARY KEY,
    [feature_table] int NOT NULL,
    [sid] nvarchar(100) NULL
)
GO

CREATE TABLE [dbo].[SEGMENTS] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [geometry] geometry NULL,
    [megj] nvarchar(255) NULL,
    [created] int NULL,
    [deleted] int NULL
)
GO

CREATE TABLE [dbo].[HIRKSEGMENTS] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [geometry] geometry NULL,
    [megj] nvarchar(255) NULL,
    [created] int NULL,
    [deleted] int NULL
)
GO

CREATE TABLE [dbo].[ALLOMASI_OBJ_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[BVEZ_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[CSOMOPONT_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[FAKLYA_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[FAKLYAVEZ_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[FELHAGYOTTVEZ_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[IVEZ_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[KAVEZ_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO
CREATE TABLE [dbo].[SEGMENTS_BIZTONSAGI_OVEZET] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [geometry] geometry NULL, [megj] nvarchar(255) NULL, [created] int NULL, [deleted] int NULL)
GO

-- feature-track and feature-cable links ([track_id] is the TAVKABEL id in GFEATURES_TAVKABEL)
CREATE TABLE [dbo].[GFEATURES_TRACKS] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [feature_table] int NOT NULL,
    [feature_id] int NOT NULL,
    [track_id] int NULL,
    [created] int NULL,
    [deleted] int NULL
)
GO

CREATE TABLE [dbo].[GFEATURES_TAVKABEL] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [feature_table] int NOT NULL,
    [feature_id] int NOT NULL,
    [track_id] int NULL,
    [created] int NULL,
    [deleted] int NULL
)
GO

-- documents: the file in a FILESTREAM column, its MD5 in [hash]
CREATE TABLE [dbo].[DOCUMENTS] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [rowguid] uniqueidentifier ROWGUIDCOL NOT NULL UNIQUE DEFAULT NEWID(),
    [doc_name] nvarchar(255) NULL,
    [document] varbinary(max) FILESTREAM NULL,
    [hash] varbinary(16) NULL,
    [doctype_kod] int NULL,
    [doc_note] nvarchar(max) NULL,
    [doc_size] AS (DATALENGTH([document])),
    [created] int NULL,
    [deleted] int NULL
)
GO

CREATE TABLE [dbo].[DOCUMENTS_GFEATURES] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [feature_table] int NOT NULL,
    [feature_id] int NOT NULL,
    [doc_id] int NOT NULL,
    [created] int NULL,
    [deleted] int NULL
)
GO

-- descriptions for the client
CREATE TABLE [dbo].[RELATIONS] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [table_name] nvarchar(128) NOT NULL,
    [field_name] nvarchar(128) NOT NULL,
    [cardinality] nvarchar(1) NOT NULL,
    [source_table] nvarchar(128) NOT NULL,
    [source_field] nvarchar(128) NOT NULL,
    [source_cardinality] nvarchar(1) NOT NULL,
    [source_display_field] nvarchar(128) NULL
)
GO

CREATE TABLE [dbo].[NameKey] (
    [description] nvarchar(255) NULL,
    [tablename] nvarchar(128) NULL,
    [colname] nvarchar(128) NULL,
    [colindex] int NULL
)
GO

CREATE TABLE [dbo].[FieldDictionary] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [table_name] nvarchar(128) NOT NULL,
    [column_name] nvarchar(128) NOT NULL,
    [display_name] nvarchar(255) NULL
)
GO

CREATE TABLE [dbo].[NON_NULLABLE_COLUMNS] (
    [TABLE_NAME] nvarchar(128) NOT NULL,
    [COLUMN_NAME] nvarchar(128) NOT NULL
)
GO

-- columns that an INSERT must not name
CREATE TABLE [dbo].[COMPUTED_COLUMNS] (
    [table_name] nvarchar(128) NOT NULL,
    [column_name] nvarchar(128) NOT NULL
)
GO

-- base maps: a map file with its frame, or a municipality's folder of .ibn files for a year
CREATE TABLE [dbo].[ALAPTERKEPEK_IBN] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [ibn_rel_path] nvarchar(400) NOT NULL,
    [frame] geometry NULL,
    [telepules_kod] int NULL,
    [date] int NULL
)
GO

-- municipalities of each year (EOV, SRID 23700)
CREATE TABLE [dbo].[TELEPULESEK] (
    [id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [nev] nvarchar(100) NOT NULL,
    [date] int NOT NULL,
    [geometry] geometry NULL,
    [geomEnvelope] geometry NULL
)
GO

CREATE VIEW [dbo].[TRACKS_mod] AS
SELECT [T].[id], [T].[nev], [T].[hosszu_nev], [T].[megj], [T].[created], [TR].[created_by] AS [modified_by], [TR].[trans_date] AS [modified]
FROM [dbo].[TRACKS] T LEFT JOIN [dbo].[TRANSACTIONS] TR ON [TR].[id] = [T].[created]
WHERE [T].[deleted] IS NULL
GO

CREATE VIEW [dbo].[TAVKABEL_mod] AS
SELECT [T].[id], [T].[nev], [T].[megj], [T].[created], [TR].[created_by] AS [modified_by], [TR].[trans_date] AS [modified]
FROM [dbo].[TAVKABEL] T LEFT JOIN [dbo].[TRANSACTIONS] TR ON [TR].[id] = [T].[created]
WHERE [T].[deleted] IS NULL
GO

CREATE VIEW [dbo].[TRACKS_TRANSACTIONS] AS
SELECT [TR].[id], [T].[nev] AS [track_name], [TR].[created_by] AS [user], [TR].[trans_date] AS [date], [TR].[note]
FROM [dbo].[TRACKS] T INNER JOIN [dbo].[TRANSACTIONS] TR ON [TR].[id] = [T].[created]
GO

CREATE VIEW [dbo].[TAVKABEL_TRANSACTIONS] AS
SELECT [TR].[id], [T].[nev] AS [tavkabel_name], [TR].[created_by] AS [user], [TR].[trans_date] AS [date], [TR].[note]
FROM [dbo].[TAVKABEL] T INNER JOIN [dbo].[TRANSACTIONS] TR ON [TR].[id] = [T].[created]
GO

-- reference rows
INSERT INTO [dbo].[GFEATURES] ([id], [table_name], [description]) VALUES
    (1, 'SEGMENTS', N'Vezetékszakaszok'),
    (1065, 'HIRKSEGMENTS', N'Hírközlő kábel szakaszok'),
    (2001, 'ALLOMASI_OBJ_BIZTONSAGI_OVEZET', N'Állomási objektum biztonsági övezete'),
    (2002, 'BVEZ_BIZTONSAGI_OVEZET', N'B vezeték biztonsági övezete'),
    (2003, 'CSOMOPONT_BIZTONSAGI_OVEZET', N'Csomópont biztonsági övezete'),
    (2004, 'FAKLYA_BIZTONSAGI_OVEZET', N'Fáklya biztonsági övezete'),
    (2005, 'FAKLYAVEZ_BIZTONSAGI_OVEZET', N'Fáklyavezeték biztonsági övezete'),
    (2006, 'FELHAGYOTTVEZ_BIZTONSAGI_OVEZET', N'Felhagyott vezeték biztonsági övezete'),
    (2007, 'IVEZ_BIZTONSAGI_OVEZET', N'I vezeték biztonsági övezete'),
    (2008, 'KAVEZ_BIZTONSAGI_OVEZET', N'KA vezeték biztonsági övezete'),
    (2009, 'SEGMENTS_BIZTONSAGI_OVEZET', N'Vezetékszakasz biztonsági övezete')
GO

INSERT INTO [dbo].[RELATIONS] ([table_name], [field_name], [cardinality], [source_table], [source_field], [source_cardinality], [source_display_field]) VALUES
    ('TRACKS', 'nevl_atmero_fk', 'n', 'NEVL_ATMERO_KOD', 'kod', '1', 'nev'),
    ('TRACKS', 'szall_kozeg_fk', 'n', 'SZALL_KOZEG_KOD', 'kod', '1', 'nev'),
    ('TRACKS', 'terv_nyomas_fk', 'n', 'NYOMAS_KOD', 'kod', '1', 'nev'),
    ('TRACKS', 'eng_nyomas_fk', 'n', 'NYOMAS_KOD', 'kod', '1', 'nev'),
    ('DOCUMENTS', 'doctype_kod', 'n', 'DOCTYPE_KOD', 'kod', '1', 'nev')
GO

INSERT INTO [dbo].[COMPUTED_COLUMNS] ([table_name], [column_name]) VALUES ('DOCUMENTS', 'doc_size')
GO
