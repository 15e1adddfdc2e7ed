-- Point-of-sale database used by VallaRix's services (T-SQL, SQL Server). One statement a table;
-- GO separates the batches. Catalogs read with SELECT * keep the column order the code reads by
-- position: PdvPlu (0 Cve, 1 NomL, 2 NomC), PdvEmp (0 Cve, 4 Cla), PdvPos (0 Cve, 5 Loc).

-- Items
CREATE TABLE dbo.PdvPlu (
    PdvPlu_Cve CHAR(20) NOT NULL PRIMARY KEY,
    PdvPlu_NomL VARCHAR(100) NULL,
    PdvPlu_NomC VARCHAR(50) NULL,
    PdvPlu_Pre1 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre2 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre3 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre4 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre5 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre6 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre7 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre8 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Pre9 DECIMAL(18,2) NOT NULL DEFAULT 0,
    PdvPlu_Mod CHAR(1) NOT NULL DEFAULT '0',
    PdvPlu_Vec CHAR(100) NULL,
    PdvPlu_Tab CHAR(10) NULL,
    PdvPlu_TabIva INT NULL,
    PdvPlu_Cat CHAR(10) NULL
);
GO

-- Tax rates (percent)
CREATE TABLE dbo.PdvIva (
    PdvIva_Cve INT NOT NULL PRIMARY KEY,
    PdvIva_Porc DECIMAL(9,4) NOT NULL
);
GO

-- Sales types, each with the price column (1-9) it uses
CREATE TABLE dbo.PdvTpo (
    PdvTpo_Cve INT NOT NULL PRIMARY KEY,
    PdvTpo_Des CHAR(30) NOT NULL,
    PdvTpo_Tab INT NOT NULL
);
GO

-- Employees (servers and cashiers); PdvEmp_Cla is the class stored on the bill
CREATE TABLE dbo.PdvEmp (
    PdvEmp_Cve CHAR(10) NOT NULL PRIMARY KEY,
    PdvEmp_NomL VARCHAR(100) NULL,
    PdvEmp_NomC VARCHAR(50) NULL,
    PdvEmp_Vec CHAR(100) NULL,
    PdvEmp_Cla CHAR(2) NULL
);
GO

-- Points of sale; PdvPos_Loc is the location stored on the bill
CREATE TABLE dbo.PdvPos (
    PdvPos_Cve CHAR(10) NOT NULL PRIMARY KEY,
    PdvPos_NomL VARCHAR(100) NULL,
    PdvPos_NomC VARCHAR(50) NULL,
    PdvPos_Vec CHAR(100) NULL,
    PdvPos_Tip INT NULL,
    PdvPos_Loc CHAR(2) NULL
);
GO

-- Parameters: tax percent, parameter vector, exchange rate
CREATE TABLE dbo.PdvPrm (
    PdvPrm_Iva DECIMAL(9,4) NOT NULL,
    PdvPrm_VecPdv CHAR(250) NOT NULL,
    PdvPrm_Tca DECIMAL(18,4) NOT NULL
);
GO

-- Schema version: the count of '1' in the first 100 characters
CREATE TABLE dbo.PdvVersion (
    PdvVersion_Vector CHAR(100) NOT NULL
);
GO

-- This schema has the version 46 columns (PdvCta_IepsCalc, PdvCta_DscCalc, PdvCdx_IepsCalc)
INSERT INTO dbo.PdvVersion (PdvVersion_Vector) VALUES ('1111111111111111111111111111111111111111111111000000000000000000000000000000000000000000000000000000');
GO

-- Customers
CREATE TABLE dbo.PdvCli (
    PdvCli_Cve CHAR(12) NOT NULL PRIMARY KEY,
    PdvCli_Nom VARCHAR(100) NULL,
    PdvCli_Dom VARCHAR(100) NULL,
    PdvCli_Col VARCHAR(100) NULL,
    PdvCli_Ciu VARCHAR(50) NULL,
    PdvCli_Cp VARCHAR(10) NULL,
    PdvCli_Email VARCHAR(100) NULL,
    PdvCli_Tel VARCHAR(30) NULL,
    PdvCli_Cel VARCHAR(30) NULL,
    PdvCli_Vec CHAR(100) NULL,
    PdvCli_FecAlt DATETIME NULL,
    PdvCli_Lin1 VARCHAR(100) NULL,
    PdvCli_Lin2 VARCHAR(100) NULL,
    PdvCli_Lin3 VARCHAR(100) NULL,
    PdvCli_Lin4 VARCHAR(100) NULL,
    PdvCli_StaCre CHAR(1) NULL,
    PdvCli_MaxCreDia DECIMAL(18,2) NULL,
    PdvCli_MaxCreMes DECIMAL(18,2) NULL,
    PdvCli_MaxCreAno DECIMAL(18,2) NULL
);
GO

-- Bills; PdvCta_Ptr ties the lines (PdvCdx) and payments (PdvPag) to their bill
CREATE TABLE dbo.PdvCta (
    PdvCta_Ptr INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PdvCta_Hor CHAR(5) NULL,
    PdvCta_Fec DATETIME NULL,
    PdvCta_Pos CHAR(10) NULL,
    PdvCta_Cta CHAR(6) NULL,
    PdvCta_Per INT NULL,
    PdvCta_Not INT NULL,
    PdvCta_Abr CHAR(10) NULL,
    PdvCta_Cla CHAR(2) NULL,
    PdvCta_Cli CHAR(12) NULL,
    PdvCta_Sub DECIMAL(18,4) NULL,
    PdvCta_Iva DECIMAL(18,4) NULL,
    PdvCta_Cre DECIMAL(18,4) NULL,
    PdvCta_Cam DECIMAL(18,4) NULL,
    PdvCta_Fol INT NULL,
    PdvCta_Loc CHAR(2) NULL,
    PdvCta_Sta CHAR(1) NULL,
    PdvCta_Env INT NULL,
    PdvCta_NomCta VARCHAR(50) NULL,
    PdvCta_NumImp INT NULL,
    PdvCta_TipVxt CHAR(3) NULL,
    PdvCta_StaAbi CHAR(1) NULL,
    PdvCta_Pro DECIMAL(18,4) NULL,
    PdvCta_91 DECIMAL(18,4) NULL,
    PdvCta_92 DECIMAL(18,4) NULL,
    PdvCta_93 DECIMAL(18,4) NULL,
    PdvCta_94 DECIMAL(18,4) NULL,
    PdvCta_95 DECIMAL(18,4) NULL,
    PdvCta_96 DECIMAL(18,4) NULL,
    PdvCta_97 DECIMAL(18,4) NULL,
    PdvCta_98 DECIMAL(18,4) NULL,
    PdvCta_99 DECIMAL(18,4) NULL,
    PdvCta_Dia INT NULL,
    PdvCta_Tip INT NULL,
    PdvCta_Hom INT NULL,
    PdvCta_Fwd CHAR(1) NULL,
    PdvCta_Nota CHAR(1) NULL,
    PdvCta_StaEsEfe CHAR(1) NULL,
    PdvCta_SubCalc DECIMAL(18,4) NULL,
    PdvCta_IvaCalc DECIMAL(18,4) NULL,
    PdvCta_StaWeb INT NULL,
    PdvCta_IepsCalc DECIMAL(18,4) NULL,
    PdvCta_DscCalc DECIMAL(18,4) NULL,
    PdvCta_Caj CHAR(10) NULL,
    PdvCta_Hrc CHAR(5) NULL,
    PdvCta_FolTxt CHAR(6) NULL
);
GO

-- Bill lines (items, modifiers and text lines)
CREATE TABLE dbo.PdvCdx (
    PdvCdx_Ptr INT NOT NULL,
    PdvCdx_Hor CHAR(5) NULL,
    PdvCdx_Fec DATETIME NULL,
    PdvCdx_Pos CHAR(10) NULL,
    PdvCdx_Cta CHAR(6) NULL,
    PdvCdx_Not INT NULL,
    PdvCdx_StaEnv CHAR(1) NULL,
    PdvCdx_Can DECIMAL(18,4) NULL,
    PdvCdx_Uni DECIMAL(18,4) NULL,
    PdvCdx_Sub DECIMAL(18,4) NULL,
    PdvCdx_Vod CHAR(1) NULL,
    PdvCdx_GteCanc CHAR(10) NULL,
    PdvCdx_HorCanc CHAR(5) NULL,
    PdvCdx_Plu CHAR(20) NULL,
    PdvCdx_Iva DECIMAL(18,4) NULL,
    PdvCdx_Abr CHAR(10) NULL,
    PdvCdx_Ord CHAR(10) NULL,
    PdvCdx_Loc CHAR(2) NULL,
    PdvCdx_Mca CHAR(1) NULL,
    PdvCdx_Reo CHAR(1) NULL,
    PdvCdx_NomL VARCHAR(200) NULL,
    PdvCdx_NomC VARCHAR(200) NULL,
    PdvCdx_VodImp CHAR(1) NULL,
    PdvCdx_StaAbi CHAR(1) NULL,
    PdvCdx_Fwd CHAR(1) NULL,
    PdvCdx_Bono DECIMAL(18,4) NULL,
    PdvCdx_StaCort CHAR(1) NULL,
    PdvCdx_TabIva CHAR(2) NULL,
    PdvCdx_SubCalc DECIMAL(18,4) NULL,
    PdvCdx_IvaCalc DECIMAL(18,4) NULL,
    PdvCdx_DscCalc DECIMAL(18,4) NULL,
    PdvCdx_DscPlu INT NULL,
    PdvCdx_AutDsc CHAR(10) NULL,
    PdvCdx_IepsCalc DECIMAL(18,4) NULL
);
GO

-- Bill payments
CREATE TABLE dbo.PdvPag (
    PdvPag_Ptr INT NOT NULL,
    PdvPag_Hor CHAR(5) NULL,
    PdvPag_Fec DATETIME NULL,
    PdvPag_Pos CHAR(10) NULL,
    PdvPag_Cta CHAR(6) NULL,
    PdvPag_Not INT NULL,
    PdvPag_StaEnv CHAR(1) NULL,
    PdvPag_Abr CHAR(10) NULL,
    PdvPag_Ord CHAR(10) NULL,
    PdvPag_Loc CHAR(2) NULL,
    PdvPag_Plu CHAR(20) NULL,
    PdvPag_NomL CHAR(100) NULL,
    PdvPag_NomC CHAR(50) NULL,
    PdvPag_Imp DECIMAL(18,4) NULL,
    PdvPag_Pro DECIMAL(18,4) NULL,
    PdvPag_Tca DECIMAL(18,4) NULL,
    PdvPag_Nota CHAR(1) NULL,
    PdvPag_Ext CHAR(20) NULL
);
GO

-- Kitchen ticket lines; PdvCdxTab_Cve is the kitchen-ticket number
CREATE TABLE dbo.PdvCdxTab (
    PdvCdxTab_Cve INT NOT NULL,
    PdvCdxTab_Plu VARCHAR(20) NULL,
    PdvCdxTab_Can VARCHAR(10) NULL,
    PdvCdxTab_NomL VARCHAR(200) NULL,
    PdvCdxTab_Vod CHAR(1) NULL,
    PdvCdxTab_Not VARCHAR(10) NULL
);
GO

-- Kitchen ticket headers for the remote printers
CREATE TABLE dbo.PdvCtaTab (
    PdvCtaTab_Cve INT NOT NULL,
    PdvCtaTab_Cta VARCHAR(6) NULL,
    PdvCtaTab_Emp VARCHAR(10) NULL,
    PdvCtaTab_Per VARCHAR(10) NULL,
    PdvCtaTab_Not VARCHAR(10) NULL,
    PdvCtaTab_Pos VARCHAR(10) NULL,
    PdvCtaTab_Tip VARCHAR(10) NULL,
    PdvCtaTab_Sta VARCHAR(1) NULL,
    PdvCtaTab_Cli VARCHAR(12) NULL,
    PdvCtaTab_Vta VARCHAR(10) NULL
);
GO

-- The last bill number and kitchen-ticket number handed out
CREATE TABLE dbo.PdvFolio (
    PdvFolio_Cta INT NOT NULL,
    PdvFolio_Cmd INT NOT NULL
);
GO

INSERT INTO dbo.PdvFolio (PdvFolio_Cta, PdvFolio_Cmd) VALUES (0, 0);
GO

-- The next bill number
CREATE PROCEDURE dbo.sp_FolioCta
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.PdvFolio SET PdvFolio_Cta = PdvFolio_Cta + 1 OUTPUT inserted.PdvFolio_Cta;
END
GO

-- The next kitchen-ticket number
CREATE PROCEDURE dbo.sp_FolioCmd
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.PdvFolio SET PdvFolio_Cmd = PdvFolio_Cmd + 1 OUTPUT inserted.PdvFolio_Cmd;
END
GO

-- Super categories, categories (PdvCat_Sup) and sub categories (PdvSub_Cat); an item names its
-- category in PdvPlu_Cat
CREATE TABLE dbo.PdvSup (
    PdvSup_Cve VARCHAR(10) NOT NULL PRIMARY KEY,
    PdvSup_NomL VARCHAR(100) NULL,
    PdvSup_NomC VARCHAR(50) NULL
);
GO

CREATE TABLE dbo.PdvCat (
    PdvCat_Cve VARCHAR(10) NOT NULL PRIMARY KEY,
    PdvCat_NomL VARCHAR(100) NULL,
    PdvCat_NomC VARCHAR(50) NULL,
    PdvCat_Sup VARCHAR(10) NULL
);
GO

CREATE TABLE dbo.PdvSub (
    PdvSub_Cve VARCHAR(10) NOT NULL PRIMARY KEY,
    PdvSub_NomL VARCHAR(100) NULL,
    PdvSub_NomC VARCHAR(50) NULL,
    PdvSub_Cat VARCHAR(10) NULL
);
GO

-- Button boards, two tabs each. Cfg: one size code a cell ('0' single, '1' double horizontal,
-- '2' double vertical, '3' double, 'e' covered by a neighbour); Asp: one occupancy code a cell
-- ('1' occupied, '0' free); rows separated by ','
CREATE TABLE dbo.PdvTbr (
    PdvTbr_Cve VARCHAR(10) NOT NULL PRIMARY KEY,
    PdvTbr_Des VARCHAR(100) NULL,
    PdvTbr_Cfg1 VARCHAR(500) NULL,
    PdvTbr_Asp1 VARCHAR(500) NULL,
    PdvTbr_Cfg2 VARCHAR(500) NULL,
    PdvTbr_Asp2 VARCHAR(500) NULL
);
GO

-- The buttons of a board's tab; PdvBot_Bot is the cell's place in the tab counted row by row
-- from 1, PdvBot_Col a ColorEnum name (IMAGEN: the button shows PdvBot_Img)
CREATE TABLE dbo.PdvBot (
    PdvBot_Cve INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    PdvBot_Tbr VARCHAR(10) NOT NULL,
    PdvBot_Tab INT NOT NULL,
    PdvBot_Bot INT NOT NULL,
    PdvBot_Plu VARCHAR(20) NULL,
    PdvBot_Nom VARCHAR(100) NULL,
    PdvBot_Img VARCHAR(200) NULL,
    PdvBot_Col VARCHAR(20) NULL,
    PdvBot_LetBla INT NOT NULL DEFAULT 0,
    PdvBot_LetNeg INT NOT NULL DEFAULT 0,
    PdvBot_TamLet INT NOT NULL DEFAULT 12
);
GO
