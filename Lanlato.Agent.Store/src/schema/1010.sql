PRAGMA user_version=1010;
