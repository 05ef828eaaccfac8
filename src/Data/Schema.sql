-- The tables LogbookDb keeps the lists in: each row's Oid, its optimistic lock and its GCRecord,
-- then the [Column] properties of its business object. Run once on an empty database.
CREATE TABLE dbo.[Odometer] (
    [Oid] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [OptimisticLockField] INT,
    [GCRecord] INT,
    [Month] DATETIME,
    [OpeningKm] MONEY,
    [ClosingKm] MONEY
);

CREATE TABLE dbo.[Client] (
    [Oid] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [OptimisticLockField] INT,
    [GCRecord] INT,
    [Origin] NVARCHAR(200),
    [Name] NVARCHAR(200),
    [Distance] MONEY,
    [ReturnTo] NVARCHAR(200),
    [ReturnDistance] MONEY,
    [Use] BIT
);

CREATE TABLE dbo.[ExcludedDate] (
    [Oid] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [OptimisticLockField] INT,
    [GCRecord] INT,
    [ExDate] DATETIME,
    [Reason] NVARCHAR(200)
);
