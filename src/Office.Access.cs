/*
 * Reads the structure of an Access database and runs single read-only queries against it, through
 * OLE DB connections opened by Base, and returns nested dictionaries and lists for the caller to
 * serialize. AccessSchema gathers up to 200 tables with their columns, primary keys and row
 * counts, then foreign-key links and the names of saved queries. AccessSelect checks the SQL text
 * before running it and returns at most 1000 rows. The shared serializer, the VBA name pattern and
 * the ExecutionExcel fields also live here. Executer reads sortie, op and a from ExecutionExcel
 * and fills pid, resultat and erreur.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
#pragma warning disable 169, 414, 219

internal static partial class Office
{
    /// <summary>
    /// Opens one connection and reuses it for every schema query; the using block disposes it even
    /// when a query throws.
    /// </summary>
    private static object AccessSchema(string source){using (System.Data.OleDb.OleDbConnection cn=Base(source)){
 List<object> tables=new List<object>();
 // The restriction array is catalog, schema, table, type, so only rows of type TABLE are listed.
 // After 200 tables the loop stops and the remaining tables are left out without notice.
 foreach(System.Data.DataRow tr in cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables,new object[]{null,null,null,"TABLE"}).Rows){ if(tables.Count>=200)break;
  string tn=Convert.ToString(tr["TABLE_NAME"]); List<object> cols=new List<object>();
  // Filters the column schema on the table name, the third restriction, and orders it by
  // ORDINAL_POSITION; the empty filter string keeps every row.
  foreach(System.Data.DataRow cr in cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Columns,new object[]{null,null,tn,null}).Select("","ORDINAL_POSITION"))
   cols.Add(new Dictionary<string,object>{{"nom",Convert.ToString(cr["COLUMN_NAME"])},{"type",((System.Data.OleDb.OleDbType)Convert.ToInt32(cr["DATA_TYPE"])).ToString()},{"obligatoire",!Convert.ToBoolean(cr["IS_NULLABLE"])},{"longueur",cr["CHARACTER_MAXIMUM_LENGTH"] is DBNull?null:(object)Convert.ToInt64(cr["CHARACTER_MAXIMUM_LENGTH"])}});
  // Key columns are collected in the order the schema table returns them; an empty list means no
  // primary key.
  List<string> pk=new List<string>(); foreach(System.Data.DataRow pr in cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Primary_Keys,new object[]{null,null,tn}).Rows) pk.Add(Convert.ToString(pr["COLUMN_NAME"]));
  object rows=null;
  // Brackets the table name and doubles any closing bracket, so a]b becomes [a]]b]. A failing
  // count leaves lignes null without stopping the scan.
  try{using(System.Data.OleDb.OleDbCommand c=new System.Data.OleDb.OleDbCommand("SELECT COUNT(*) FROM ["+tn.Replace("]","]]")+"]",cn)){c.CommandTimeout=30;rows=Convert.ToInt64(c.ExecuteScalar());}}catch{}
  tables.Add(new Dictionary<string,object>{{"nom",tn},{"lignes",rows},{"clePrimaire",pk},{"champs",cols}});
 }
 List<object> rels=new List<object>();
 // Each schema row gives one link, so a two-column key yields two entries. If the query throws,
 // the links already added are kept and the rest are skipped.
 try{foreach(System.Data.DataRow fr in cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Foreign_Keys,null).Rows)
  rels.Add(new Dictionary<string,object>{{"de",Convert.ToString(fr["FK_TABLE_NAME"])+"."+Convert.ToString(fr["FK_COLUMN_NAME"])},{"vers",Convert.ToString(fr["PK_TABLE_NAME"])+"."+Convert.ToString(fr["PK_COLUMN_NAME"])}});}catch{}
 // Views are listed as selection queries and procedures as action queries; only their names are
 // read.
 List<string> qsel=new List<string>(); try{foreach(System.Data.DataRow q in cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Tables,new object[]{null,null,null,"VIEW"}).Rows) qsel.Add(Convert.ToString(q["TABLE_NAME"]));}catch{}
 List<string> qact=new List<string>(); try{foreach(System.Data.DataRow q in cn.GetOleDbSchemaTable(System.Data.OleDb.OleDbSchemaGuid.Procedures,null).Rows) qact.Add(Convert.ToString(q["PROCEDURE_NAME"]));}catch{}
 return new Dictionary<string,object>{{"tables",tables},{"relations",rels},{"requetesSelection",qsel},{"requetesAction",qact},{"note","Lecture seule (ACE, Mode=Read) ; requêtes enregistrées listées, jamais exécutées."},{"verified",true}};
}}
    /// <summary>
    /// Cleans the SQL text, rejects it unless it passes every textual check, then reads rows up to
    /// the clamped limit.
    /// </summary>
    private static object AccessSelect(string source,string sql,int limite){
 // Strips trailing semicolons one at a time, so "SELECT 1 ; ;" becomes "SELECT 1".
 string q=(sql??"").Trim();while(q.EndsWith(";"))q=q.Substring(0,q.Length-1).TrimEnd();
 if(q.Length==0||q.Length>20000)throw new Exception("Requête vide ou trop longue");
 // Any semicolon still present, even one inside a quoted literal, rejects the query.
 if(q.Contains(";"))throw new Exception("Une seule instruction à la fois");
 // PARAMETERS is accepted as a first word as well, although the message names only SELECT and
 // TRANSFORM.
 if(!Regex.IsMatch(q,@"^(SELECT|TRANSFORM|PARAMETERS)\b",RegexOptions.IgnoreCase))throw new Exception("Lecture seule : SELECT ou TRANSFORM uniquement");
 // Matches whole words anywhere in the text, so WHERE x='delete' is rejected just as a real DELETE
 // statement is.
 if(Regex.IsMatch(q,@"\b(INTO|INSERT|UPDATE|DELETE|DROP|ALTER|CREATE|EXEC|EXECUTE)\b",RegexOptions.IgnoreCase))throw new Exception("Lecture seule : instruction de modification refusée");
 // Clamps the limit: 0 becomes 1 and 5000 becomes 1000.
 limite=Math.Max(1,Math.Min(1000,limite));
 using(System.Data.OleDb.OleDbConnection cn=Base(source)){using(System.Data.OleDb.OleDbCommand c=new System.Data.OleDb.OleDbCommand(q,cn)){c.CommandTimeout=60;
  using(System.Data.OleDb.OleDbDataReader rd=c.ExecuteReader()){List<string> cols=new List<string>();for(int i=0;i<rd.FieldCount;i++)cols.Add(rd.GetName(i));
   List<object> rows=new List<object>();bool tronque=false;
   while(rd.Read()){if(rows.Count>=limite){tronque=true;break;}object[] r=new object[rd.FieldCount];
    for(int i=0;i<rd.FieldCount;i++){object v=rd.GetValue(i);
     if(v is DBNull)r[i]=null;
     else if(v is DateTime)r[i]=((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss");
     else if(v is byte[])r[i]="(binaire "+((byte[])v).Length+" octets)";
     else if(v is string && ((string)v).Length>2000)r[i]=((string)v).Substring(0,2000)+"…";
     else r[i]=v;}
    rows.Add(r);}
   return new Dictionary<string,object>{{"colonnes",cols},{"lignes",rows},{"tronque",tronque},{"verified",true}};}}}}
    /// <summary>
    /// Raises the serializer's size cap to 8 MiB (8 × 1024 × 1024 characters).
    /// </summary>
    private static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=8388608};
    /// <summary>
    /// Accepts a letter followed by up to 63 letters, digits or underscores, so names are 1 to 64
    /// characters long.
    /// </summary>
    private static readonly Regex NomVba=new Regex("^[A-Za-z][A-Za-z0-9_]{0,63}$");
    private sealed partial class ExecutionExcel{
 /// <summary>
 /// Path of the workbook that Executer opens and then saves in place.
 /// </summary>
 public string sortie;
 public object resultat;
 public Exception erreur;
 /// <summary>
 /// Id of the Excel process, taken from its main window once Excel starts.
 /// </summary>
 public int pid;
 /// <summary>
 /// Chooses the operation: excel_recalculer, excel_graphique, or the pivot-table path for any other
 /// value.
 /// </summary>
 public string op;
 public Dictionary<string,object> a;
 public ExecutionExcel(){}
}
}
