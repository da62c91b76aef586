-- Stand-in for the dealer system's database (cv_system), in its plainest form:
-- only the tables and columns that hdv_transfer reads, with a few rows that the
-- report's filters keep and drop. Loaded by stubs/start into MariaDB; loading it
-- again starts from the same rows.
SET NAMES utf8mb4;
CREATE DATABASE IF NOT EXISTS cv_system CHARACTER SET utf8mb4;
USE cv_system;

DROP TABLE IF EXISTS CV_PARAMS, MGZ_KATALOG, MGZ_MAGAZYN, SPS_POJAZDY;

CREATE TABLE CV_PARAMS (
  klucz   VARCHAR(40)  NOT NULL,
  wartosc VARCHAR(200) NOT NULL DEFAULT '',
  kod     INT          NOT NULL DEFAULT 0
);
INSERT INTO CV_PARAMS (klucz, wartosc, kod) VALUES
  ('line_adr1', 'Moto Serwis Sp. z o.o.', 0),
  ('line_adr2', 'ul. Polna 12', 0),
  ('line_adr3', '60-101 Poznań', 0),
  ('line_nip', '7770001122', 0),
  ('sq_name', '', 0),
  ('sq_port', '', 0),
  ('sq_baza', '', 0),
  ('sq_user', '', 0),
  ('sq_pass', '', 0),
  ('line_adr1', 'Oddział Gniezno', 1);

CREATE TABLE MGZ_KATALOG (
  indeks   INT         NOT NULL PRIMARY KEY,
  kod_prod VARCHAR(40) NOT NULL DEFAULT '',
  dostawca INT         NOT NULL DEFAULT 0
);
INSERT INTO MGZ_KATALOG (indeks, kod_prod, dostawca) VALUES
  (1, '12345-67', 1000),   -- warehouses 1 and 2 summed, 20 is outside mag_lista
  (2, '99,100A', 1000),    -- comma becomes a dot
  (3, '55555-01', 1000),   -- zero stock: left out
  (4, '', 1000),           -- empty part number: left out
  (5, '77777-02', 1000),   -- stock only in warehouse 20: left out
  (6, '88888-03', 2000),   -- another supplier
  (7, '66666-04', 1000),   -- no stock rows at all: left out
  (8, '44444-05', 1000);   -- fractional stock

CREATE TABLE MGZ_MAGAZYN (
  indeks  INT           NOT NULL,
  magazyn INT           NOT NULL,
  stan    DECIMAL(14,4) NOT NULL DEFAULT 0
);
INSERT INTO MGZ_MAGAZYN (indeks, magazyn, stan) VALUES
  (1, 1, 2), (1, 2, 3), (1, 20, 10),
  (2, 1, 1),
  (3, 1, 0),
  (4, 1, 4),
  (5, 20, 6),
  (6, 3, 7),
  (8, 3, 2.5);

CREATE TABLE SPS_POJAZDY (
  nr_nadwoz VARCHAR(40) NOT NULL,
  marka     VARCHAR(40) NOT NULL DEFAULT '',
  status    VARCHAR(10) NOT NULL DEFAULT ''
);
INSERT INTO SPS_POJAZDY (nr_nadwoz, marka, status) VALUES
  ('1HD1KEF10PB600001', 'Harley-Davidson', 'MAG'),
  ('1HD1KHM19NB600002', 'HD', 'SPR'),
  ('1HD1KTP11RB600003', 'Harley-Davidson', 'SPW'),  -- another status
  ('JH2SC7700PK000004', 'Honda', 'MAG');            -- another make

CREATE USER IF NOT EXISTS 'cv_user'@'localhost' IDENTIFIED BY 'cv_pass';
CREATE USER IF NOT EXISTS 'cv_user'@'127.0.0.1' IDENTIFIED BY 'cv_pass';
GRANT SELECT ON cv_system.* TO 'cv_user'@'localhost';
GRANT SELECT ON cv_system.* TO 'cv_user'@'127.0.0.1';
FLUSH PRIVILEGES;
