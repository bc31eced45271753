// Remplaçant du fournisseur OLE DB d'Access (Microsoft.ACE.OLEDB), compilé dans Office.exe hors
// de Windows seulement : ni le fournisseur ACE ni System.Data.OleDb n'y fonctionnent. Il ouvre en
// lecture seule la « Data Source » de la chaîne de connexion comme une base SQLite et ne porte que
// les membres qu'Office appelle. Le SQL est transmis tel quel à SQLite (pas de TRANSFORM).
// L'OleDbSchemaGuid de Mono donne le même Guid vide à tous les schémas : il est redéclaré ici.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public static class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Columns = new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Primary_Keys = new Guid("c8b522c5-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Foreign_Keys = new Guid("c8b522c4-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Procedures = new Guid("c8b52224-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string chaine)
        {
            DbConnectionStringBuilder parties = new DbConnectionStringBuilder { ConnectionString = chaine };
            // Only the Data Source key is read, and the file is always opened read-only as SQLite;
            // the real OleDbConnection loads the Provider named in the string and uses its other
            // keywords.
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)parties["Data Source"], Mode = SqliteOpenMode.ReadOnly }.ToString());
        }

        public void Open() { Sqlite.Open(); }

        public void Dispose() { Sqlite.Dispose(); }

        /// <summary>
        /// Les cinq schémas qu'Office lit, avec les colonnes qu'il y lit.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable t = new DataTable();
            if (schema == OleDbSchemaGuid.Tables)
            {
                t.Columns.Add("TABLE_NAME");
                // Here only restrictions[3], the table type, filters, and a null type matches no
                // row; the real provider ignores a null restriction and also filters on the table
                // name in restrictions[2].
                Remplir(t, "SELECT name FROM sqlite_master WHERE type = lower($r) AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name", restrictions[3], l => new object[] { l.GetString(0) });
            }
            else if (schema == OleDbSchemaGuid.Columns)
            {
                t.Columns.Add("COLUMN_NAME");
                t.Columns.Add("DATA_TYPE", typeof(int));
                t.Columns.Add("IS_NULLABLE", typeof(bool));
                t.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(long));
                t.Columns.Add("ORDINAL_POSITION", typeof(long));
                Remplir(t, "SELECT name, type, \"notnull\" = 0 AND pk = 0, cid + 1 FROM pragma_table_info($r)", restrictions[2], l =>
                {
                    string declare = l.GetString(1);
                    OleDbType genre = TypeDeclare(declare);
                    Match longueur = Regex.Match(declare, @"\(\s*(\d+)");
                    return new object[] { l.GetString(0), (int)genre, l.GetBoolean(2), genre == OleDbType.WChar && longueur.Success ? (object)long.Parse(longueur.Groups[1].Value) : DBNull.Value, l.GetInt64(3) };
                });
            }
            else if (schema == OleDbSchemaGuid.Primary_Keys)
            {
                t.Columns.Add("COLUMN_NAME");
                Remplir(t, "SELECT name FROM pragma_table_info($r) WHERE pk > 0 ORDER BY pk", restrictions[2], l => new object[] { l.GetString(0) });
            }
            else if (schema == OleDbSchemaGuid.Foreign_Keys)
            {
                // Restrictions are not used here, so every foreign key in the base is listed; the
                // real schema table filters on them and has more columns.
                foreach (string nom in new[] { "FK_TABLE_NAME", "FK_COLUMN_NAME", "PK_TABLE_NAME", "PK_COLUMN_NAME" }) t.Columns.Add(nom);
                // Une clé étrangère sans colonne cible désigne la clé primaire de la table visée.
                Remplir(t, "SELECT m.name, f.\"from\", f.\"table\", coalesce(f.\"to\", (SELECT p.name FROM pragma_table_info(f.\"table\") p WHERE p.pk = 1)) FROM sqlite_master m JOIN pragma_foreign_key_list(m.name) f WHERE m.type = 'table'", null,
                    l => new object[] { l.GetString(0), l.GetString(1), l.GetString(2), l.IsDBNull(3) ? null : l.GetString(3) });
            }
            else if (schema == OleDbSchemaGuid.Procedures)
                t.Columns.Add("PROCEDURE_NAME"); // SQLite n'enregistre pas de requêtes action.
            else throw new ArgumentException("Schéma OLE DB non pris en charge : " + schema);
            return t;
        }

        void Remplir(DataTable t, string sql, object restriction, Func<SqliteDataReader, object[]> ligne)
        {
            using (SqliteCommand c = new SqliteCommand(sql, Sqlite))
            {
                c.Parameters.AddWithValue("$r", restriction ?? DBNull.Value);
                using (SqliteDataReader l = c.ExecuteReader())
                    while (l.Read()) t.Rows.Add(ligne(l));
            }
        }

        // Type OLE DB d'un type déclaré, d'après les règles d'affinité de SQLite et les types d'Access.
        static OleDbType TypeDeclare(string declare)
        {
            string d = declare.ToUpperInvariant();
            if (d.Contains("BOOL") || d.Contains("BIT")) return OleDbType.Boolean;
            if (d.Contains("DATE") || d.Contains("TIME")) return OleDbType.Date;
            if (d.Contains("INT") || d.Contains("COUNTER")) return OleDbType.Integer;
            if (d.Contains("CHAR") || d.Contains("CLOB") || d.Contains("TEXT") || d.Contains("MEMO")) return OleDbType.WChar;
            if (d.Length == 0 || d.Contains("BLOB") || d.Contains("BINARY")) return OleDbType.Binary;
            if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB")) return OleDbType.Double;
            if (d.Contains("MONEY") || d.Contains("CURRENCY")) return OleDbType.Currency;
            return OleDbType.Numeric;
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        readonly SqliteCommand commande;

        public OleDbCommand(string sql, OleDbConnection connexion) { commande = new SqliteCommand(sql, connexion.Sqlite); }

        public int CommandTimeout { get { return commande.CommandTimeout; } set { commande.CommandTimeout = value; } }

        public object ExecuteScalar() { return commande.ExecuteScalar(); }

        public OleDbDataReader ExecuteReader() { return new OleDbDataReader(commande.ExecuteReader()); }

        public void Dispose() { commande.Dispose(); }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        readonly SqliteDataReader lecteur;

        internal OleDbDataReader(SqliteDataReader lecteur) { this.lecteur = lecteur; }

        public int FieldCount { get { return lecteur.FieldCount; } }

        public string GetName(int i) { return lecteur.GetName(i); }

        public bool Read() { return lecteur.Read(); }

        public object GetValue(int i) { return lecteur.GetValue(i); }

        public void Dispose() { lecteur.Dispose(); }
    }
}
