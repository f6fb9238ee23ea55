-- Esquema mínimo de ws: se puede cargar más de una vez.
CREATE DATABASE IF NOT EXISTS fss1;
USE fss1;
CREATE TABLE IF NOT EXISTS ws (estado CHAR(1) NOT NULL);
INSERT INTO ws (estado) SELECT '0' FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM ws);
CREATE TABLE IF NOT EXISTS maker (comando VARCHAR(20), iduser VARCHAR(8), hora_ini DATETIME, param TEXT);
