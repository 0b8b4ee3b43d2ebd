-- The tables DBEntities maps; SQL Server and SQLite both accept this.
CREATE TABLE OrgGroup (
  ID int NOT NULL PRIMARY KEY,
  UID uniqueidentifier NOT NULL,
  Name nvarchar(200) NULL,
  RedirectHost nvarchar(400) NULL
);

CREATE TABLE Org (
  ID int NOT NULL PRIMARY KEY,
  UID uniqueidentifier NOT NULL,
  Name nvarchar(200) NULL,
  RedirectHost nvarchar(400) NULL,
  Inheritance int NOT NULL DEFAULT 0,
  IDG int NULL REFERENCES OrgGroup (ID)
);
