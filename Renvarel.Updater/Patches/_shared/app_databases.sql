-- Databases of the system (PostgreSQL, run on RENVAREL_SHARED by api/syncdb/install).
create table if not exists "APP_DATABASES" (
    "NAME" text primary key,
    "SHORT_NAME" text,
    "NOTE" text,
    "IS_DEFAULT" boolean not null default false
);
