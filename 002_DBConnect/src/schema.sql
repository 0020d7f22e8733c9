-- Tables of the application's database that the DBConnect actions read and write.
CREATE TABLE option (name varchar(255) NOT NULL, value varchar(255));

CREATE TABLE "user" (id serial PRIMARY KEY);

CREATE TABLE license_hash (
    created_at timestamp,
    updated_at timestamp,
    hash text NOT NULL,
    created_by integer REFERENCES "user" (id),
    updated_by integer REFERENCES "user" (id)
);

CREATE TABLE report (name varchar(255) NOT NULL, content text);
