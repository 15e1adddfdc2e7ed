-- Sample point-of-sale data for the tests and for trying the API by hand (T-SQL, GO between batches).
INSERT INTO dbo.PdvIva (PdvIva_Cve, PdvIva_Porc) VALUES (1, 16);
INSERT INTO dbo.PdvTpo (PdvTpo_Cve, PdvTpo_Des, PdvTpo_Tab) VALUES (1, 'Mostrador', 1);
INSERT INTO dbo.PdvEmp (PdvEmp_Cve, PdvEmp_NomL, PdvEmp_NomC, PdvEmp_Vec, PdvEmp_Cla) VALUES ('1', 'Mesero web', 'Web', '0', '8');
INSERT INTO dbo.PdvPos (PdvPos_Cve, PdvPos_NomL, PdvPos_NomC, PdvPos_Vec, PdvPos_Tip, PdvPos_Loc) VALUES ('01', 'Caja 1', 'C1', '0', 1, '2');
INSERT INTO dbo.PdvPrm (PdvPrm_Iva, PdvPrm_VecPdv, PdvPrm_Tca) VALUES (16, '0', 1);
GO
INSERT INTO dbo.PdvSup (PdvSup_Cve, PdvSup_NomL, PdvSup_NomC) VALUES ('S1', 'Alimentos', 'Alim'), ('S2', 'Bebidas', 'Beb');
INSERT INTO dbo.PdvCat (PdvCat_Cve, PdvCat_NomL, PdvCat_NomC, PdvCat_Sup) VALUES ('C1', 'Hamburguesas', 'Hamb', 'S1'), ('C2', 'Refrescos', 'Refr', 'S2');
INSERT INTO dbo.PdvSub (PdvSub_Cve, PdvSub_NomL, PdvSub_NomC, PdvSub_Cat) VALUES ('SB1', 'Sencillas', 'Senc', 'C1'), ('SB2', 'Dobles', 'Dob', 'C1');
INSERT INTO dbo.PdvPlu (PdvPlu_Cve, PdvPlu_NomL, PdvPlu_NomC, PdvPlu_Pre1, PdvPlu_Mod, PdvPlu_Tab, PdvPlu_TabIva, PdvPlu_Cat) VALUES
    ('100', 'Hamburguesa sencilla', 'Hamburguesa', 50, '0', 'MOD', 1, 'C1'),
    ('101', 'Hamburguesa doble', 'Doble', 75, '0', 'MOD', 1, 'C1'),
    ('200', 'Refresco de cola', 'Refresco', 20, '0', NULL, 1, 'C2'),
    ('300', 'Extra queso', 'Queso', 10, '1', NULL, 1, 'C1'),
    ('910', 'Cargo por servicio', 'Servicio', 15, '0', NULL, 1, NULL);
GO
-- Board 1, tab 1 (3 x 3): a double horizontal cell at the top left, a double vertical one below it;
-- board 2 (2 x 2): one double cell
INSERT INTO dbo.PdvTbr (PdvTbr_Cve, PdvTbr_Des, PdvTbr_Cfg1, PdvTbr_Asp1, PdvTbr_Cfg2, PdvTbr_Asp2) VALUES
    ('1', 'Tablero principal', '1e0,200,e00', '101,100,000', '00', '10'),
    ('2', 'Tablero bebidas', '3e,ee', '10,00', NULL, NULL);
INSERT INTO dbo.PdvBot (PdvBot_Tbr, PdvBot_Tab, PdvBot_Bot, PdvBot_Plu, PdvBot_Nom, PdvBot_Img, PdvBot_Col, PdvBot_LetBla, PdvBot_LetNeg, PdvBot_TamLet) VALUES
    ('1', 1, 1, '100', 'Sencilla', NULL, 'ROJO', 1, 1, 14),
    ('1', 1, 3, '200', 'Refresco', 'refresco.png', 'IMAGEN', 0, 0, 12),
    ('1', 1, 4, '101', 'Doble', NULL, 'VERDE', 0, 1, 12),
    ('1', 2, 1, '200', 'Refresco', NULL, 'AZUL', 0, 0, 12),
    ('2', 1, 1, '200', 'Refresco', NULL, 'CYAN', 0, 0, 12);
GO
