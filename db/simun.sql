-- The service's database on MariaDB, one database per SQL Server schema: predial and simunws.
-- Loaded by start.sh; loading it again is harmless. The five reading procedures answer with three
-- result sets, the rows in the third (the service reads Tables[2]); the first two carry no rows.
CREATE DATABASE IF NOT EXISTS predial;
CREATE DATABASE IF NOT EXISTS simunws;

CREATE TABLE IF NOT EXISTS predial.expedientes (exp VARCHAR(20) PRIMARY KEY, propietario VARCHAR(200), direccion VARCHAR(200), valorCatastral DOUBLE, adeudo DOUBLE);
CREATE TABLE IF NOT EXISTS simunws.responsables (resp VARCHAR(20) PRIMARY KEY, nomresp VARCHAR(200) NOT NULL);
CREATE TABLE IF NOT EXISTS simunws.conceptos (con VARCHAR(20) PRIMARY KEY, resp VARCHAR(20) NOT NULL, nomcon VARCHAR(200) NOT NULL);
CREATE TABLE IF NOT EXISTS simunws.subconceptos (con VARCHAR(20), subcon VARCHAR(20), nomsubcon VARCHAR(200) NOT NULL, PRIMARY KEY (con, subcon));
-- Each order number is given once: the row that took it.
CREATE TABLE IF NOT EXISTS simunws.folios (folio INT AUTO_INCREMENT PRIMARY KEY, resp VARCHAR(20) NOT NULL);
CREATE TABLE IF NOT EXISTS simunws.ordenesPago (id INT AUTO_INCREMENT PRIMARY KEY, ordenPago VARCHAR(20) NOT NULL, fechaAbono VARCHAR(8), fechaVenci VARCHAR(8),
  nombre VARCHAR(200), direccion VARCHAR(200), ciudad VARCHAR(200), colonia VARCHAR(200), rfc VARCHAR(20), resp VARCHAR(20), concepto VARCHAR(200), numTram VARCHAR(50),
  con VARCHAR(20), subcon VARCHAR(20), desccon VARCHAR(200), cantidad DOUBLE, cantidad2 DOUBLE, importe DOUBLE, pRecargos DOUBLE,
  estatus VARCHAR(20) NOT NULL DEFAULT 'pendiente', KEY (ordenPago));

DELIMITER //
CREATE OR REPLACE PROCEDURE predial.datos(exp VARCHAR(200))
BEGIN
  SELECT '' AS vacio LIMIT 0;
  SELECT '' AS vacio LIMIT 0;
  SELECT e.* FROM expedientes e WHERE e.exp = exp;
END//

CREATE OR REPLACE PROCEDURE simunws.conceptos(resp VARCHAR(200), con VARCHAR(200), nomcon VARCHAR(200))
BEGIN
  SELECT '' AS vacio LIMIT 0;
  SELECT '' AS vacio LIMIT 0;
  SELECT c.con, c.nomcon, c.resp FROM conceptos c
  WHERE (resp = '' OR c.resp = resp) AND (con = '' OR c.con = con) AND (nomcon = '' OR c.nomcon LIKE CONCAT('%', nomcon, '%')) ORDER BY c.con;
END//

CREATE OR REPLACE PROCEDURE simunws.subconceptos(con VARCHAR(200))
BEGIN
  SELECT '' AS vacio LIMIT 0;
  SELECT '' AS vacio LIMIT 0;
  SELECT s.con, s.subcon, s.nomsubcon FROM subconceptos s WHERE s.con = con ORDER BY s.subcon;
END//

CREATE OR REPLACE PROCEDURE simunws.responsables(resp VARCHAR(200), nomresp VARCHAR(200))
BEGIN
  SELECT '' AS vacio LIMIT 0;
  SELECT '' AS vacio LIMIT 0;
  SELECT r.resp, r.nomresp FROM responsables r
  WHERE (resp = '' OR r.resp = resp) AND (nomresp = '' OR r.nomresp LIKE CONCAT('%', nomresp, '%')) ORDER BY r.resp;
END//

CREATE OR REPLACE PROCEDURE simunws.estatusOrdenPago(ordenPago VARCHAR(200))
BEGIN
  SELECT '' AS vacio LIMIT 0;
  SELECT '' AS vacio LIMIT 0;
  SELECT o.ordenPago, o.con, o.subcon, o.desccon, o.importe, o.fechaVenci, o.estatus FROM ordenesPago o WHERE o.ordenPago = ordenPago ORDER BY o.id;
END//

CREATE OR REPLACE PROCEDURE simunws.ordenPagoGeneraFolio(resp VARCHAR(200), INOUT msg DOUBLE, INOUT wasError BOOLEAN, INOUT `index` INT, INOUT errorMsg VARCHAR(4000))
BEGIN
  IF EXISTS (SELECT 1 FROM responsables r WHERE r.resp = resp) THEN
    INSERT INTO folios (resp) VALUES (resp);
    SET msg = LAST_INSERT_ID(), wasError = FALSE, errorMsg = '';
  ELSE
    SET msg = 0, wasError = TRUE, errorMsg = CONCAT('El responsable ', resp, ' no existe');
  END IF;
  SELECT resp, msg AS folio;
END//

CREATE OR REPLACE PROCEDURE simunws.ordenPago(fechaAbono VARCHAR(200), fechaVenci VARCHAR(200), ordenPago VARCHAR(200), nombre VARCHAR(200), direccion VARCHAR(200),
  ciudad VARCHAR(200), desccon VARCHAR(200), rfc VARCHAR(200), con VARCHAR(200), subcon VARCHAR(200), cantidad DOUBLE, cantidad2 DOUBLE, importe DOUBLE,
  pRecargos DOUBLE, resp VARCHAR(200), concepto VARCHAR(200), numTram VARCHAR(200), colonia VARCHAR(200), accion VARCHAR(200),
  INOUT msg VARCHAR(4000), INOUT wasError BOOLEAN, INOUT `index` INT, INOUT errorMsg VARCHAR(4000))
BEGIN
  IF accion = 'insert' THEN
    IF NOT EXISTS (SELECT 1 FROM conceptos c WHERE c.con = con) THEN
      SET wasError = TRUE, errorMsg = CONCAT('El concepto ', con, ' no existe');
    ELSEIF subcon <> '' AND NOT EXISTS (SELECT 1 FROM subconceptos s WHERE s.con = con AND s.subcon = subcon) THEN
      SET wasError = TRUE, errorMsg = CONCAT('El subconcepto ', subcon, ' no existe');
    ELSE
      INSERT INTO ordenesPago (ordenPago, fechaAbono, fechaVenci, nombre, direccion, ciudad, colonia, rfc, resp, concepto, numTram,
        con, subcon, desccon, cantidad, cantidad2, importe, pRecargos)
      VALUES (ordenPago, fechaAbono, fechaVenci, nombre, direccion, ciudad, colonia, rfc, resp, concepto, numTram,
        con, subcon, desccon, cantidad, cantidad2, importe, pRecargos);
      SET msg = '', wasError = FALSE, `index` = LAST_INSERT_ID(), errorMsg = '';
    END IF;
  END IF;
END//
DELIMITER ;
