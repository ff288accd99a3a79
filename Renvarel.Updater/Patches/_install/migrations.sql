-- Patch scripts waiting to run (PostgreSQL, run on the installed database by api/syncdb/install).
create table if not exists "Migrations" (
    "Id" serial primary key,
    "ModuleName" text,
    "PatchName" text not null,
    "ItemName" text,
    "CommandText" text,
    "AddDate" timestamp,
    "ProcessDate" timestamp,
    "TimeProcessed" integer,
    "Errors" text,
    "Results" text
);
