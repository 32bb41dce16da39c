-- Stand-in for SQL Server: the part of SQL Server's catalog (schema sys) that the library's
-- relations query reads, as views over PostgreSQL's pg_catalog; public tables only.
CREATE SCHEMA IF NOT EXISTS sys;

CREATE OR REPLACE VIEW sys.tables AS
SELECT c.oid::int AS object_id, c.relname::text AS name
FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
WHERE n.nspname = 'public' AND c.relkind IN ('r', 'p');

CREATE OR REPLACE VIEW sys.columns AS
SELECT a.attrelid::int AS object_id, a.attnum::int AS column_id, a.attname::text AS name
FROM pg_attribute a JOIN sys.tables t ON t.object_id = a.attrelid::int
WHERE a.attnum > 0 AND NOT a.attisdropped;

CREATE OR REPLACE VIEW sys.foreign_keys AS
SELECT k.oid::int AS object_id, k.conname::text AS name, k.conrelid::int AS parent_object_id,
       k.confrelid::int AS referenced_object_id
FROM pg_constraint k JOIN sys.tables t ON t.object_id = k.conrelid::int
WHERE k.contype = 'f';

CREATE OR REPLACE VIEW sys.foreign_key_columns AS
SELECT k.oid::int AS constraint_object_id, k.conrelid::int AS parent_object_id, u.parent_column_id::int AS parent_column_id,
       k.confrelid::int AS referenced_object_id, u.referenced_column_id::int AS referenced_column_id
FROM pg_constraint k JOIN sys.tables t ON t.object_id = k.conrelid::int
CROSS JOIN LATERAL unnest(k.conkey, k.confkey) WITH ORDINALITY AS u(parent_column_id, referenced_column_id, ordinal)
WHERE k.contype = 'f';
