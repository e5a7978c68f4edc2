-- The client's local database (SQLite): the tables that the LDB SQL of src/ names.
create table if not exists config(key text primary key, value text);
create table if not exists user_data(key text primary key, data text, parent_tag text, user_id integer);
create table if not exists province(province_id integer primary key, name text);
create table if not exists city(city_id integer primary key, name text, province_id integer);
create table if not exists district(district_id integer primary key, name text, city_id integer);
