PRAGMA user_version=1002;
