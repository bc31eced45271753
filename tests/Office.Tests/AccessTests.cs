/*
 * Runs Office's Access operations on a temporary SQLite file with an .accdb name, covering the
 * schema reply, a SELECT cut at a row limit, and requests refused with their exact messages. The
 * constructor builds a fresh base for each test and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Office.Tests
{
    public class AccessTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests on separate files, and the .accdb extension matters
        /// because other extensions are refused.
        /// </summary>
        readonly string base_ = Path.Combine(Path.GetTempPath(), "office-" + Guid.NewGuid().ToString("N") + ".accdb");

        public AccessTests()
        {
            using (var c = new SqliteConnection("Data Source=" + base_))
            {
                c.Open();
                using (var cmd = c.CreateCommand())
                {
                    // These rows give the expected values: clients has 3 rows, nom VARCHAR(40) NOT
                    // NULL reads as WChar, required, length 40, montant DOUBLE reads as Double
                    // without length, and the view grosses is the one selection query.
                    cmd.CommandText = "CREATE TABLE clients (id INTEGER PRIMARY KEY, nom VARCHAR(40) NOT NULL);"
                        + "CREATE TABLE commandes (num INTEGER PRIMARY KEY, client INTEGER REFERENCES clients(id), montant DOUBLE);"
                        + "CREATE VIEW grosses AS SELECT * FROM commandes WHERE montant > 100;"
                        + "INSERT INTO clients VALUES (1, 'Dupont'), (2, 'Martin'), (3, 'Durand');"
                        + "INSERT INTO commandes VALUES (10, 1, 250.0);";
                    cmd.ExecuteNonQuery();
                }
            }
            // Clearing the pools releases the pooled connection, so Office can reopen the file and
            // Dispose can delete it.
            SqliteConnection.ClearAllPools();
        }

        public void Dispose() { File.Delete(base_); }

        [Fact]
        public void SchemaListeTablesChampsClesRelationsEtRequetes()
        {
            var r = Appel.Resultat(new { op = "access_schema", source = base_ });
            var tables = (object[])r["tables"];
            Assert.Equal(2, tables.Length);
            var clients = (Dictionary<string, object>)tables[0];
            Assert.Equal("clients", clients["nom"]);
            Assert.Equal(3, Convert.ToInt32(clients["lignes"]));
            Assert.Equal(new object[] { "id" }, clients["clePrimaire"]);
            var nom = (Dictionary<string, object>)((object[])clients["champs"])[1];
            Assert.Equal("nom", nom["nom"]);
            Assert.Equal("WChar", nom["type"]);
            Assert.Equal(true, nom["obligatoire"]);
            Assert.Equal(40, Convert.ToInt32(nom["longueur"]));
            var montant = (Dictionary<string, object>)((object[])((Dictionary<string, object>)tables[1])["champs"])[2];
            Assert.Equal("Double", montant["type"]);
            Assert.Null(montant["longueur"]);
            // The REFERENCES clause gives the single relation, from commandes.client to
            // clients.id.
            var relation = (Dictionary<string, object>)((object[])r["relations"])[0];
            Assert.Equal("commandes.client", relation["de"]);
            Assert.Equal("clients.id", relation["vers"]);
            Assert.Equal(new object[] { "grosses" }, r["requetesSelection"]);
        }

        [Fact]
        public void SelectTronqueALaLimite()
        {
            // With limite 2, only Dupont and Martin of the three clients come back, and tronque is
            // true.
            var r = Appel.Resultat(new { op = "access_select", source = base_, sql = "SELECT id, nom FROM clients ORDER BY id;", limite = 2 });
            Assert.Equal(new object[] { "id", "nom" }, r["colonnes"]);
            var lignes = (object[])r["lignes"];
            Assert.Equal(2, lignes.Length);
            Assert.Equal("Martin", ((object[])lignes[1])[1]);
            Assert.Equal(true, r["tronque"]);
        }

        [Fact]
        public void RefuseCeQuiNEstPasUneLectureDUneBaseAccess()
        {
            // Each key is the exact message for its request: an UPDATE, a SELECT INTO, two
            // statements, an empty one, a file that is not .accdb or .mdb (this test assembly) and
            // an absent base.
            var cas = new Dictionary<string, object>
            {
                { "Lecture seule : SELECT ou TRANSFORM uniquement", new { op = "access_select", source = base_, sql = "UPDATE clients SET nom = 'x'" } },
                { "Lecture seule : instruction de modification refusée", new { op = "access_select", source = base_, sql = "SELECT * INTO copie FROM clients" } },
                { "Une seule instruction à la fois", new { op = "access_select", source = base_, sql = "SELECT 1; DELETE FROM clients" } },
                { "Requête vide ou trop longue", new { op = "access_select", source = base_, sql = " ; " } },
                { "Fichier .accdb ou .mdb requis", new { op = "access_schema", source = typeof(AccessTests).Assembly.Location } },
                { "Base Access introuvable", new { op = "access_schema", source = base_ + ".absente.accdb" } },
            };
            foreach (var c in cas)
            {
                Assert.Equal(c.Key, Appel.Erreur(c.Value));
            }
        }
    }
}
