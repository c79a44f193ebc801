/*
 * Thin wrapper over the raw SQLitePCL API that holds one connection handle. Execute, Query and
 * Scalar all go through Prepare, which binds named parameters. Any nonzero SQLite result code
 * becomes a StoreException carrying that code.
 */
using SQLitePCL;
namespace Lanlato.Agent.Store;

/// <summary>
/// Code is the raw SQLite result code.
/// </summary>
public sealed class StoreException:IOException { public StoreException(int code):base($"Store SQLite error {code}."){Code=code;} public int Code { get; } }

internal sealed class NativeDatabase:IDisposable
{
 private readonly sqlite3 handle;
 public NativeDatabase(string path,bool create,bool readOnly=false)
 {
  if(create&readOnly) throw new ArgumentException("Read-only database cannot be created.");
  Batteries_V2.Init(); int flags=readOnly?SQLitePCL.raw.SQLITE_OPEN_READONLY:SQLitePCL.raw.SQLITE_OPEN_READWRITE;
  var rc=SQLitePCL.raw.sqlite3_open_v2(path,out handle,flags|SQLitePCL.raw.SQLITE_OPEN_FULLMUTEX|(create?SQLitePCL.raw.SQLITE_OPEN_CREATE:0),null);
  // A failed open still yields a handle, which is disposed before throwing. The 200 ms busy
  // timeout lets lock waits retry that long before SQLITE_BUSY comes back.
  if(rc!=0){handle.Dispose();throw new StoreException(rc);} Check(SQLitePCL.raw.sqlite3_busy_timeout(handle,200));
 }
 public void Execute(string sql,params(string Name,object? Value)[] parameters)
 {
  // Any rows produced are stepped past and discarded.
  using var statement=Prepare(sql,parameters); var rc=SQLitePCL.raw.sqlite3_step(statement);
  while(rc==SQLitePCL.raw.SQLITE_ROW) rc=SQLitePCL.raw.sqlite3_step(statement);
  if(rc!=SQLitePCL.raw.SQLITE_DONE) throw new StoreException(rc);
 }
 public List<string?[]> Query(string sql,int limit=100,params(string Name,object? Value)[] parameters)
 {
  if(limit<1||limit>10000) throw new ArgumentOutOfRangeException(nameof(limit));
  using var statement=Prepare(sql,parameters); var rows=new List<string?[]>(); int rc;
  while((rc=SQLitePCL.raw.sqlite3_step(statement))==SQLitePCL.raw.SQLITE_ROW)
  {
   // Exactly limit rows are allowed; row limit+1 throws instead of being truncated.
   if(rows.Count>=limit) throw new InvalidDataException("Store query exceeded bounded result limit.");
   var row=new string?[SQLitePCL.raw.sqlite3_column_count(statement)];
   // Every column is read as UTF-8 text, and SQL NULL stays null.
   for(int index=0;index<row.Length;index++) row[index]=SQLitePCL.raw.sqlite3_column_type(statement,index)==SQLitePCL.raw.SQLITE_NULL?null:SQLitePCL.raw.sqlite3_column_text(statement,index).utf8_to_string();
   rows.Add(row);
  }
  if(rc!=SQLitePCL.raw.SQLITE_DONE) throw new StoreException(rc); return rows;
 }
 public string? Scalar(string sql,params(string Name,object? Value)[] parameters)
  =>Query(sql,1,parameters).SingleOrDefault()?[0];
 /// <summary>
 /// Counts the rows changed by the most recent statement on this connection.
 /// </summary>
 public int Changes=>SQLitePCL.raw.sqlite3_changes(handle);
 private sqlite3_stmt Prepare(string sql,(string Name,object? Value)[] parameters)
 {
  Check(SQLitePCL.raw.sqlite3_prepare_v2(handle,sql,out var statement));
  try
  {
   foreach(var (name,value) in parameters)
   {
    var index=SQLitePCL.raw.sqlite3_bind_parameter_index(statement,name);
    // An index of 0 means no parameter of that name appears in the SQL.
    if(index==0) throw new ArgumentException("Unknown SQL parameter.");
    // Values of type int are widened to int64; any other type, such as double, is rejected.
    var rc=value is null?SQLitePCL.raw.sqlite3_bind_null(statement,index)
     :value is string text?SQLitePCL.raw.sqlite3_bind_text(statement,index,text)
      :value is int int32?SQLitePCL.raw.sqlite3_bind_int64(statement,index,int32)
       :value is long int64?SQLitePCL.raw.sqlite3_bind_int64(statement,index,int64)
        :throw new ArgumentException("Unsupported SQL parameter type.");
    Check(rc);
   }
   return statement;
  }
  catch{statement.Dispose();throw;}
 }
 private static void Check(int code){if(code!=0)throw new StoreException(code);}
 public void Dispose()=>handle.Dispose();
}
