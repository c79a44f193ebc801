PRAGMA user_version=1008;
