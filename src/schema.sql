-- The QeDataNet database: the tables and columns the library's own statements name, each keyed
-- by an identity column link, and the procedure Insert_record. Batches are split by GO.
CREATE TABLE sysmsl (link int IDENTITY(1,1) PRIMARY KEY, npdbfolder varchar(255) NULL)
GO
CREATE TABLE sysmsl2 (link int IDENTITY(1,1) PRIMARY KEY, ITPPass varchar(255) NULL, ITPPassChanged bit NOT NULL DEFAULT 0)
GO
CREATE TABLE sysmsl3 (link int IDENTITY(1,1) PRIMARY KEY, encryptSSN bit NOT NULL DEFAULT 0, npdbsqlfolder varchar(255) NULL)
GO
CREATE TABLE npdb_itp_errors (link int IDENTITY(1,1) PRIMARY KEY, code int NOT NULL, descript varchar(255) NULL)
GO
CREATE TABLE audit (link int IDENTITY(1,1) PRIMARY KEY, dbf_name varchar(30) NULL, dte datetime NULL, l_fromtablelink int NULL,
    field_name varchar(30) NULL, [type] char(1) NULL, change varchar(max) NULL, l_patient varchar(20) NULL, dr_id varchar(20) NULL, initials varchar(10) NULL)
GO
CREATE TABLE patient (link int IDENTITY(1,1) PRIMARY KEY, last_name varchar(50) NULL, ss_no varchar(50) NULL)
GO
CREATE TABLE drname (link int IDENTITY(1,1) PRIMARY KEY, dr_id varchar(20) NULL, last_name varchar(50) NULL, ss_no varchar(50) NULL)
GO
CREATE TABLE stfstatu (link int IDENTITY(1,1) PRIMARY KEY, dr_id varchar(20) NULL, fac_cd varchar(10) NULL, ss_no varchar(50) NULL)
GO
CREATE TABLE cme_speaker (link int IDENTITY(1,1) PRIMARY KEY, ss_no varchar(50) NULL)
GO
CREATE TABLE syslogin (link int IDENTITY(1,1) PRIMARY KEY, password varchar(255) NULL)
GO
CREATE TABLE syslogin_master (link int IDENTITY(1,1) PRIMARY KEY, password varchar(255) NULL)
GO
INSERT INTO sysmsl (npdbfolder) VALUES (NULL);
INSERT INTO sysmsl2 (ITPPass, ITPPassChanged) VALUES (NULL, 0);
INSERT INTO sysmsl3 (encryptSSN, npdbsqlfolder) VALUES (0, NULL)
GO
CREATE PROCEDURE Insert_record
    @inSQLString varchar(8000)
AS
    SET NOCOUNT ON
    EXEC(@inSQLString)
    RETURN @@IDENTITY
GO
