PRAGMA user_version=1006;
