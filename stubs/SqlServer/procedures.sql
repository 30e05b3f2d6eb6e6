-- Stand-in bodies for two procedures of the payroll server's database, which the Security
-- library calls but does not own: each writes its name and arguments to ACL_ANROP.
CREATE TABLE ACL_ANROP (
    PROCEDUR nvarchar(100) NOT NULL,
    DATUM datetime NULL,
    ANTAL int NULL,
    TEST int NULL
)
GO
CREATE PROCEDURE spiACLskapaPersonregisterTriggers
AS
INSERT INTO ACL_ANROP (PROCEDUR) VALUES ('spiACLskapaPersonregisterTriggers')
GO
CREATE PROCEDURE spiACLflyttaTillDetaljer @DATUM datetime, @ANTAL int, @TEST int
AS
INSERT INTO ACL_ANROP (PROCEDUR, DATUM, ANTAL, TEST) VALUES ('spiACLflyttaTillDetaljer', @DATUM, @ANTAL, @TEST)
GO
