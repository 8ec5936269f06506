-- Stand-in for the till's SQL Server 2000 database MS2011 (see README, "Legacy SQL Server 2000").
-- .ci/run loads it into Debian's PostgreSQL, reached through the psqlODBC driver registered as
-- "SQL Server". It holds the five tables DbHelper's queries read, T-SQL's isnull(a, b), and a
-- few rows for the tests. Run as the owner "sa"; it rebuilds everything, so it can run again.
CREATE OR REPLACE FUNCTION isnull(anyelement, anyelement) RETURNS anyelement
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';

DROP TABLE IF EXISTS MS_GOODLIST, MS_UNITLIST, MS_GOODTYPELIST, MS_FU_GOODIMAGE, MS_SALE_CXTABLEDING;

CREATE TABLE MS_UNITLIST (UNumCode varchar(10) PRIMARY KEY, UName varchar(20));
CREATE TABLE MS_GOODTYPELIST (RTypeCode varchar(10) PRIMARY KEY, RTypeName varchar(50));
CREATE TABLE MS_GOODLIST (
    GBarcode varchar(30) PRIMARY KEY, GNameX varchar(100), GRuler varchar(50),
    GUnit varchar(10), GClass varchar(10),
    GSalePrice numeric(18, 2), GLastPrice numeric(18, 2),
    GHuiPrice numeric(18, 2), GHuiPriceCount int, GUpdateTime timestamp);
CREATE TABLE MS_FU_GOODIMAGE (ESID varchar(30) PRIMARY KEY, ESPHOTO bytea);
CREATE TABLE MS_SALE_CXTABLEDING (
    CBARCODE varchar(30),
    MDSALECOUNT1 int, MDSALEMONEY1 numeric(18, 2), MDSALECOUNT2 int, MDSALEMONEY2 numeric(18, 2),
    MDSALECOUNT3 int, MDSALEMONEY3 numeric(18, 2), MDSALECOUNT4 int, MDSALEMONEY4 numeric(18, 2),
    MDSALECOUNT5 int, MDSALEMONEY5 numeric(18, 2), MDSALECOUNT6 int, MDSALEMONEY6 numeric(18, 2));

INSERT INTO MS_UNITLIST VALUES ('01', '瓶'), ('02', '包');
INSERT INTO MS_GOODTYPELIST VALUES ('10', '饮料'), ('20', '零食');
INSERT INTO MS_GOODLIST VALUES
    ('6901234567890', '矿泉水 550ml', '550ml', '01', '10', 2.50, 2.00, 2.20, 6, '2026-03-01 10:00:00'),
    ('6909876543210', '薯片', '70g', '02', '20', 8.90, 7.50, 0, 0, '2026-03-02 11:30:00'),
    ('6900000000001', '散装糖果', '', '99', '99', 1.00, 0.80, NULL, NULL, NULL);
INSERT INTO MS_FU_GOODIMAGE VALUES ('6901234567890', '\xffd8ffe000104a46494600'::bytea);
INSERT INTO MS_SALE_CXTABLEDING (CBARCODE, MDSALECOUNT1, MDSALEMONEY1, MDSALECOUNT2, MDSALEMONEY2, MDSALECOUNT3, MDSALEMONEY3)
    VALUES ('6901234567890', 3, 6.00, 6, 11.00, 0, 5.00);
