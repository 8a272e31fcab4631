-- Program's schema: the type info that SystemBoot.Configuration reads, and for each aggregate of
-- module my its table, the view that the repositories read, the extended type and persist_X.

CREATE SCHEMA "-NGS-";

CREATE FUNCTION "-NGS-".Load_Type_Info(
	OUT type_schema varchar, OUT type_name varchar, OUT column_name varchar, OUT column_index smallint)
RETURNS SETOF record AS $$
	SELECT n.nspname::varchar, c.relname::varchar, a.attname::varchar, a.attnum
	FROM pg_attribute a
	JOIN pg_class c ON c.oid = a.attrelid
	JOIN pg_namespace n ON n.oid = c.relnamespace
	WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'v', 'c')
		AND n.nspname NOT LIKE 'pg\_%' AND n.nspname <> 'information_schema'
$$ LANGUAGE sql STABLE;

CREATE SCHEMA "my";

-- my.A, my.C and my.D: an ID alone.

CREATE TABLE "my"."A" ("ID" serial PRIMARY KEY);
CREATE VIEW "my"."A_entity" AS SELECT "ID"::varchar AS "URI", "ID" FROM "my"."A";
CREATE TYPE "my"."-ngs_A_type-" AS ("URI" varchar, "ID" int);

CREATE TABLE "my"."C" ("ID" serial PRIMARY KEY);
CREATE VIEW "my"."C_entity" AS SELECT "ID"::varchar AS "URI", "ID" FROM "my"."C";
CREATE TYPE "my"."-ngs_C_type-" AS ("URI" varchar, "ID" int);

CREATE TABLE "my"."D" ("ID" serial PRIMARY KEY);
CREATE VIEW "my"."D_entity" AS SELECT "ID"::varchar AS "URI", "ID" FROM "my"."D";
CREATE TYPE "my"."-ngs_D_type-" AS ("URI" varchar, "ID" int);

-- my.B: six required references to my.D.

CREATE TABLE "my"."B" (
	"ID" serial PRIMARY KEY,
	"dID" int NOT NULL, "d1ID" int NOT NULL, "d2ID" int NOT NULL,
	"d22ID" int NOT NULL, "d233ID" int NOT NULL, "d3ID" int NOT NULL);
CREATE VIEW "my"."B_entity" AS SELECT "ID"::varchar AS "URI", "ID",
	"dID"::varchar AS "dURI", "dID", "d1ID"::varchar AS "d1URI", "d1ID",
	"d2ID"::varchar AS "d2URI", "d2ID", "d22ID"::varchar AS "d22URI", "d22ID",
	"d233ID"::varchar AS "d233URI", "d233ID", "d3ID"::varchar AS "d3URI", "d3ID"
	FROM "my"."B";
CREATE TYPE "my"."-ngs_B_type-" AS ("URI" varchar, "ID" int,
	"dURI" varchar, "dID" int, "d1URI" varchar, "d1ID" int, "d2URI" varchar, "d2ID" int,
	"d22URI" varchar, "d22ID" int, "d233URI" varchar, "d233ID" int, "d3URI" varchar, "d3ID" int);

-- persist_X: inserts the inserted rows with their IDs, updates by the original's ID (the two
-- update arrays matched by position) and deletes by ID.

CREATE FUNCTION "my"."persist_A"(inserted "my"."A_entity"[], updated_original "my"."A_entity"[],
	updated_new "my"."A_entity"[], deleted "my"."A_entity"[]) RETURNS void AS $$
	INSERT INTO "my"."A" ("ID") SELECT i."ID" FROM unnest(inserted) i;
	UPDATE "my"."A" t SET "ID" = n."ID"
		FROM unnest(updated_original) WITH ORDINALITY o, unnest(updated_new) WITH ORDINALITY n
		WHERE o.ordinality = n.ordinality AND t."ID" = o."ID";
	DELETE FROM "my"."A" t USING unnest(deleted) d WHERE t."ID" = d."ID";
$$ LANGUAGE sql;

CREATE FUNCTION "my"."persist_C"(inserted "my"."C_entity"[], updated_original "my"."C_entity"[],
	updated_new "my"."C_entity"[], deleted "my"."C_entity"[]) RETURNS void AS $$
	INSERT INTO "my"."C" ("ID") SELECT i."ID" FROM unnest(inserted) i;
	UPDATE "my"."C" t SET "ID" = n."ID"
		FROM unnest(updated_original) WITH ORDINALITY o, unnest(updated_new) WITH ORDINALITY n
		WHERE o.ordinality = n.ordinality AND t."ID" = o."ID";
	DELETE FROM "my"."C" t USING unnest(deleted) d WHERE t."ID" = d."ID";
$$ LANGUAGE sql;

CREATE FUNCTION "my"."persist_D"(inserted "my"."D_entity"[], updated_original "my"."D_entity"[],
	updated_new "my"."D_entity"[], deleted "my"."D_entity"[]) RETURNS void AS $$
	INSERT INTO "my"."D" ("ID") SELECT i."ID" FROM unnest(inserted) i;
	UPDATE "my"."D" t SET "ID" = n."ID"
		FROM unnest(updated_original) WITH ORDINALITY o, unnest(updated_new) WITH ORDINALITY n
		WHERE o.ordinality = n.ordinality AND t."ID" = o."ID";
	DELETE FROM "my"."D" t USING unnest(deleted) d WHERE t."ID" = d."ID";
$$ LANGUAGE sql;

CREATE FUNCTION "my"."persist_B"(inserted "my"."B_entity"[], updated_original "my"."B_entity"[],
	updated_new "my"."B_entity"[], deleted "my"."B_entity"[]) RETURNS void AS $$
	INSERT INTO "my"."B" ("ID", "dID", "d1ID", "d2ID", "d22ID", "d233ID", "d3ID")
		SELECT i."ID", i."dID", i."d1ID", i."d2ID", i."d22ID", i."d233ID", i."d3ID" FROM unnest(inserted) i;
	UPDATE "my"."B" t SET "ID" = n."ID", "dID" = n."dID", "d1ID" = n."d1ID", "d2ID" = n."d2ID",
			"d22ID" = n."d22ID", "d233ID" = n."d233ID", "d3ID" = n."d3ID"
		FROM unnest(updated_original) WITH ORDINALITY o, unnest(updated_new) WITH ORDINALITY n
		WHERE o.ordinality = n.ordinality AND t."ID" = o."ID";
	DELETE FROM "my"."B" t USING unnest(deleted) d WHERE t."ID" = d."ID";
$$ LANGUAGE sql;
