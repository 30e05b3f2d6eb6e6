-- Test data: two companies, users with every kind of person profile the generation handles.
INSERT INTO BA_FTG (FTG_NR, FORETAGSNAMN) VALUES (1, 'Bolaget'), (2, NULL)
INSERT INTO BA_TALROZA (AVVECKLA_VY) VALUES (0)
INSERT INTO VY_COMBO_KATEGORI VALUES (1, 'Arbetare'), (2, 'Tjänsteman'), (3, 'Chef')
INSERT INTO VY_COMBO_ARBTIDART VALUES (1, 'Heltid'), (2, 'Deltid')
INSERT INTO VY_COMBO_ANSTFORM VALUES (1, 'Tillsvidare'), (2, 'Visstid')
INSERT INTO VY_COMBO_UTBETINTENS VALUES (1, 'Månad'), (2, 'Vecka'), (3, 'Timme'), (4, 'Dag')
INSERT INTO BA_FTG_PERS (FTG_NR, P_ID, LOP_NR_ANSTALLD, ANST_NR, VILANDE_AKTIV, NAMN, KATEGORI, ANSTALLNINGSFORM, ARBETSTIDART, UTBETALNINGSINTENSITET, AVDELNING, KOSTNADSSTALLE)
VALUES (1, 100, 1, 'A1', 'A', 'Anna', 1, 1, 1, 1, 7, 'K1'), (1, 101, 2, 'A2', 'A', 'Bertil', 2, 2, 2, 2, 8, 'K2'),
       (1, 102, 3, 'A3', 'V', 'Cecilia', 3, 1, 1, 3, 7, 'K3'), (1, 103, 4, 'A4', 'A', 'David', 1, 2, 2, 4, 9, 'K2'),
       (2, 200, 5, 'B1', 'A', 'Erik', 1, 1, 1, 1, 7, 'K1')
-- Register tables: a register with a type per company, and a plain one.
CREATE TABLE REG_AVDELNING (AVDELNING int, AVD_TXT nvarchar(50), REG_NR_TYP int)
INSERT INTO REG_AVDELNING VALUES (7, 'Lager', 1), (8, 'Lager', 2), (9, 'Kontor', 1)
INSERT INTO BA_REGNR_TABELL VALUES (5, 'REG_AVDELNING', 'REG_NR_TYP')
INSERT INTO BA_TABELL_FTG VALUES (1, 5, 1), (2, 5, 2)
CREATE TABLE REG_KOSTNADSSTALLE (KOSTNADSSTALLE nvarchar(20), KST_TXT nvarchar(50))
INSERT INTO REG_KOSTNADSSTALLE VALUES ('K1', 'Ekonomi'), ('K2', 'Försäljning')
INSERT INTO BA_NYCKELBEGREPP VALUES
  (50, 'Kategori', 'BA_COMBO', 'KATEGORI', NULL, 'KATEGORI_TXT', NULL, '1', 1),
  (51, 'Utbetalningsintensitet', 'BA_COMBO', 'UTBETALNINGSINTENSITET', NULL, 'UTBETINTENS_TXT', NULL, '1', 1),
  (52, 'Avdelning', 'REG_AVDELNING', 'AVDELNING', 'REG_NR_TYP', 'AVD_TXT', NULL, '1', 0),
  (53, 'Kostnadsställe', 'REG_KOSTNADSSTALLE', 'KOSTNADSSTALLE', NULL, 'KST_TXT', NULL, '0', 0),
  (54, 'Anställningsnummer', 'BA_FTG_PERS', 'ANST_NR', NULL, 'ANST_NR', NULL, '0', 0)
INSERT INTO BA_NYCKEL VALUES (40, 'Kategori'), (41, 'Intensitet'), (42, 'Organisation'), (43, 'Lönekänsligt'), (44, 'Nummer'), (45, 'Tom')
-- Person profiles: BEHORIGHET -1 Detaljerad, 0 Ingen, 1 Las, 2 Skriv; TYP N, E (enskild), S (system).
INSERT INTO BA_PERSONPROFIL VALUES (1, 'System', 2, 'S', 'N'), (20, 'Arbetare', 1, 'N', 'N'), (21, 'Intervall', 2, 'N', 'N'),
  (22, 'Register', 0, 'N', 'N'), (23, 'Detaljerad', -1, 'N', 'N'), (24, 'Enskild', 1, 'E', 'N'), (25, 'Nummer', 1, 'N', 'J'), (26, 'Saknas', 1, 'N', 'N'), (27, 'Utan nyckel', 1, 'N', 'N')
INSERT INTO BA_PERSONPROFIL_NYCKEL VALUES (20, 40, 50, 0), (21, 41, 51, 1), (22, 42, 52, NULL), (22, 42, 53, 0), (23, 43, 54, 0), (25, 44, 54, 0), (26, 45, 50, 0)
INSERT INTO BA_PERSONPROFIL_DETALJER VALUES (20, 40, 50, 'Arbetare'), (21, 41, 51, '1'), (21, 41, 51, '2'), (22, 42, 52, 'Lager'),
  (22, 42, 53, 'Ekonomi'), (23, 43, 54, 'A3'), (25, 44, 54, 'A1'), (25, 44, 54, 'A2')
INSERT INTO BA_PERSONPROFIL_LONKANSLIGT (LOP_NR_LONKANSLIGT, LOP_NR_PERSONPROFIL, KOLMIN1, KOLMAX1, BEHORIGHET) VALUES (1, 23, 'A3', 'A3', 1), (2, 23, 'A4', 'A4', 2)
INSERT INTO BA_PERSONPROFIL_ANV VALUES (25, 19)
INSERT INTO BA_ANV (LOP_NR_ANV, NAMN, P_ID, KOMPABILITETSLAGE, SKAPA_VY) VALUES
  (10, 'Anna', 100, 0, 'N'), (11, 'Bertil', 101, 0, 'N'), (12, 'Cecilia', 102, 0, 'N'), (13, 'Sys', NULL, 0, 'N'),
  (14, 'Entre', 103, 0, 'N'), (15, 'Borta', NULL, 0, 'N'), (16, 'Legacy', NULL, 1, 'N'), (17, 'Saknas', NULL, 0, 'N'),
  (18, 'Ingen', NULL, 0, 'J'), (19, 'Profil', NULL, 0, 'J'), (20, 'Utan', NULL, 0, 'N')
INSERT INTO BA_ANVGRP VALUES (30, 20, 1, 'Arbetare', 0), (31, 21, 1, 'Intervall', 0), (32, 22, 1, 'Register', 0), (33, 23, 1, 'Detaljerad', 0),
  (34, 24, 1, 'Enskild', 0), (35, 25, 1, 'Nummer', 0), (36, 1, 1, 'System', 0), (37, 20, 1, 'Entre', 1), (38, 21, 1, 'Borttagen', 0), (39, 26, 1, 'Saknas', 0), (40, 27, 1, 'Utan', 0)
INSERT INTO BA_FTG_ANV_ANVGRP VALUES (1, 10, 30), (1, 10, 31), (1, 11, 32), (1, 11, 33), (1, 12, 34), (1, 12, 35), (1, 13, 36),
  (1, 14, 37), (1, 15, 30), (1, 16, 30), (1, 16, 31), (1, 17, 39), (1, 20, 40), (2, 10, 30)
INSERT INTO ACL_BESTALLNING VALUES (1, 15, 38)
