#!/usr/bin/env bash
# Stands in for the shop's own database: installs MariaDB from Debian's packages where it is
# missing, starts it on 127.0.0.1 and loads a small sample goods table into the database `shop`
# that src/appsettings.json points at. Run as root; running it again reloads the sample.
set -euo pipefail
if ! command -v mariadbd >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client >/dev/null
fi
if ! mariadb-admin ping >/dev/null 2>&1; then
    install -d -o mysql -g mysql /run/mysqld
    setsid nohup mariadbd --user=mysql --bind-address=127.0.0.1 >/tmp/shopdb.log 2>&1 < /dev/null &
    for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb <<'SQL'
CREATE DATABASE IF NOT EXISTS shop;
CREATE USER IF NOT EXISTS 'blabels'@'127.0.0.1' IDENTIFIED BY 'blabels';
GRANT SELECT ON shop.* TO 'blabels'@'127.0.0.1';
USE shop;
DROP TABLE IF EXISTS goods;
CREATE TABLE goods (
    barcode VARCHAR(32) NOT NULL,
    description VARCHAR(100) NOT NULL,
    price DECIMAL(10,2) NOT NULL,
    weight DECIMAL(10,3) NULL,
    pp_weight VARCHAR(10) NOT NULL,
    weight_type VARCHAR(10) NOT NULL,
    pp_calculated DECIMAL(10,2) NOT NULL,
    sold DATE NOT NULL
);
INSERT INTO goods VALUES
    ('4600000000011', 'Milk', 1.50, NULL, '', 'pcs', 1.50, '2026-01-10'),
    ('4600000000028', 'Baker''s bread', 2.25, 0.500, '1kg', 'kg', 4.50, '2026-01-15'),
    ('2100000000035', 'Cheese', 12.40, 0.250, '1kg', 'kg', 49.60, '2026-02-01');
SQL
