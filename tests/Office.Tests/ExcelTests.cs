/*
 * Runs Office's Excel operations (recalculation, chart, pivot table and macro import) through the
 * simulated Excel on a two-sheet workbook that ClosedXML builds in a per-test temporary folder.
 * Every successful call is also checked to leave the source workbook byte-for-byte unchanged.
 * Refused calls must leave no output copy and no file in the work folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using Xunit;

namespace Office.Tests
{
    public class ExcelTests : IDisposable
    {
        readonly string dossier = Path.Combine(Path.GetTempPath(), "office-" + Guid.NewGuid().ToString("N"));
        readonly string source, travail;
        readonly byte[] octetsSource;

        public ExcelTests()
        {
            // Registering makes Type.GetTypeFromProgID return the simulated application for
            // Excel.Application when Office runs inside this process, and repeated calls register
            // only once.
            ExcelSimule.Programme.Enregistrer();
            Directory.CreateDirectory(dossier);
            source = Path.Combine(dossier, "ventes.xlsx");
            travail = Path.Combine(dossier, "travail");
            // Ventes has a header, two data rows and SUM(C2:C3) in C4, and Synthese!A1 doubles
            // that sum, so one formula spans sheets.
            using (var classeur = new XLWorkbook())
            {
                var ventes = classeur.AddWorksheet("Ventes");
                ventes.Cell("A1").Value = "Region";
                ventes.Cell("B1").Value = "Produit";
                ventes.Cell("C1").Value = "Montant";
                ventes.Cell("A2").Value = "Nord"; ventes.Cell("B2").Value = "Pomme"; ventes.Cell("C2").Value = 10;
                ventes.Cell("A3").Value = "Sud"; ventes.Cell("B3").Value = "Poire"; ventes.Cell("C3").Value = 20;
                ventes.Cell("C4").FormulaA1 = "SUM(C2:C3)";
                classeur.AddWorksheet("Synthese").Cell("A1").FormulaA1 = "Ventes!C4*2";
                classeur.SaveAs(source);
            }
            // The original bytes are kept so each call can show that the source was never
            // rewritten.
            octetsSource = File.ReadAllBytes(source);
        }

        public void Dispose() { Directory.Delete(dossier, true); }

        string Sortie(string nom) { return Path.Combine(dossier, nom); }

        Dictionary<string, object> Resultat(object requete)
        {
            var resultat = Appel.Resultat(requete);
            // Every successful operation must leave the source file exactly as it was.
            Assert.Equal(octetsSource, File.ReadAllBytes(source));
            return resultat;
        }

        [Fact]
        public void RecalculerRevoitChaqueCelluleDeChaqueFeuilleOuCellesDemandees()
        {
            var r = Resultat(new { op = "excel_recalculer", source, sortie = Sortie("tout.xlsx") });
            // Ventes A1:C4 is 4 rows by 3 columns, 12 cells including the empty A4 and B4, plus
            // one cell gives 13.
            Assert.Equal(13, r["revues"]); // A1:C4 de Ventes et A1 de Synthese
            Assert.True(File.Exists(Sortie("tout.xlsx")));

            // With an explicit list, only those three cells are reviewed, whichever sheet they are
            // on.
            r = Resultat(new { op = "excel_recalculer", source, sortie = Sortie("deux.xlsx"), cellules = new[] { "Ventes!C4", "Synthese!A1", "Ventes!C2" } });
            Assert.Equal(3, r["cellules"]);
            Assert.Equal(3, r["revues"]);
            Assert.True(File.Exists(Sortie("deux.xlsx")));
        }

        [Fact]
        public void GraphiqueAjouteUnGraphiqueALaFeuille()
        {
            var r = Resultat(new { op = "excel_graphique", source, sortie = Sortie("graphique.xlsx"), feuille = "Ventes", portee = "A1:C3", type = "barres", titre = "Ventes" });
            Assert.Equal("Ventes", r["feuille"]);
            Assert.Equal("A1:C3", r["portee"]);
            Assert.Equal("barres", r["type"]);
            Assert.Equal("Ventes", r["titre"]);
            // The workbook starts without charts, so one addition gives 1.
            Assert.Equal(1, r["graphiques"]);
        }

        [Fact]
        public void TcdSurUnePlageDuClasseur()
        {
            // The pivot goes to Synthese!C3 while its data is the Ventes range, whose header row
            // supplies the Region, Produit and Montant fields.
            var r = Resultat(new { op = "excel_tcd", source, sortie = Sortie("tcd.xlsx"), feuille = "Synthese", cible = "C3", donnees = "Ventes!A1:C3", ligne = "Region", colonne = "Produit", valeur = "Montant", fonction = "somme" });
            Assert.Equal("Ventes!A1:C3", r["source"]);
            Assert.Equal("Region", r["ligne"]);
            Assert.Equal("Produit", r["colonne"]);
            Assert.Equal("Montant", r["valeur"]);
            Assert.True(File.Exists(Sortie("tcd.xlsx")));
        }

        [Fact]
        public void ErreursSansToucherNiLaSourceNiUneCopieExistante()
        {
            Assert.Equal("Classeur source introuvable", Appel.Erreur(new { op = "excel_recalculer", source = Sortie("absent.xlsx"), sortie = Sortie("a.xlsx") }));

            File.WriteAllText(Sortie("existe.xlsx"), "déjà là");
            // An existing output is refused, and its content is then checked to be unchanged.
            Assert.Equal("La copie de sortie existe déjà : rien n'est écrasé", Appel.Erreur(new { op = "excel_recalculer", source, sortie = Sortie("existe.xlsx") }));
            Assert.Equal("déjà là", File.ReadAllText(Sortie("existe.xlsx")));

            // An unknown sheet gives the collection's index error as the message, and no copy is
            // written and the source is not changed.
            Assert.Equal("L'indice n'appartient pas à la sélection.", Appel.Erreur(new { op = "excel_graphique", source, sortie = Sortie("b.xlsx"), feuille = "Inconnue", portee = "A1:C3", type = "lignes" }));
            Assert.False(File.Exists(Sortie("b.xlsx")));
            Assert.Equal(octetsSource, File.ReadAllBytes(source));
        }

        object Requete(string macro, string module, string sortie, params object[] arguments)
        {
            // All macro requests share one travail folder so the tests can check that it ends up
            // empty.
            return new { op = "excel_macro", source, sortie = Sortie(sortie), macro, module, arguments, travail };
        }

        [Fact]
        public void MacroImporteLeModuleEtEnregistreLaCopieXlsm()
        {
            // The Attribute VB_Name line names the module Calculs and is not in the returned code,
            // which starts at Option Explicit; the two values 2 and 3 match the two ByVal
            // parameters.
            const string module = "Attribute VB_Name = \"Calculs\"\r\nOption Explicit\r\n\r\nPublic Sub Ajouter(ByVal a As Double, ByVal b As Double)\r\n    Range(\"D1\").Value = a + b\r\nEnd Sub\r\n";
            var r = Resultat(Requete("Calculs.Ajouter", module, "macro.xlsm", 2, 3));
            Assert.Equal("Calculs.Ajouter", r["macro"]);
            Assert.Equal("Sub", r["genre"]);
            Assert.Equal(2, r["arguments"]);
            Assert.Equal("Calculs", r["moduleImporte"]);
            Assert.StartsWith("Option Explicit\r\n\r\nPublic Sub Ajouter(", (string)r["codeModule"]);
            Assert.True(File.Exists(Sortie("macro.xlsm")));
            // The work folder holds no file once the copy is saved.
            Assert.Empty(Directory.GetFiles(travail));
        }

        [Fact]
        public void MacroRefuseSansLaisserDeCopie()
        {
            // Each procedure tests one rule: Cachee is Private, Fermee is Private Static, Souple
            // takes 1 to 2 arguments through Optional, and Liste needs at least 1 with ParamArray,
            // shown as n. A bare name like Souple is accepted, but three dotted parts are not.
            const string module = "Attribute VB_Name = \"Regles\"\r\nPrivate Sub Cachee()\r\nEnd Sub\r\nPrivate Static Sub Fermee()\r\nEnd Sub\r\nPublic Sub Souple(a, Optional b)\r\nEnd Sub\r\nPublic Function Liste(a, ParamArray reste())\r\nEnd Function\r\n";
            var cas = new Dictionary<string, object>
            {
                { "« Cachee » est privée : seules les macros publiques s'exécutent", Requete("Regles.Cachee", module, "m.xlsm") },
                { "« Fermee » est privée : seules les macros publiques s'exécutent", Requete("Regles.Fermee", module, "m.xlsm") },
                { "« Souple » attend 1 à 2 argument(s), 3 fourni(s)", Requete("Souple", module, "m.xlsm", 1, "deux", true) },
                { "« Liste » attend 1 à n argument(s), 0 fourni(s)", Requete("Regles.Liste", module, "m.xlsm") },
                { "Nom de macro invalide : « Macro » ou « Module.Macro »", Requete("Regles.Souple.X", module, "m.xlsm") },
                { "La sortie doit être un nouveau classeur .xlsm", Requete("Regles.Souple", module, "m.xlsx") },
                { "Seul un module standard (.bas) est pris en charge, pas un module de classe ni un formulaire", Requete("Classe.Faire", "VERSION 1.0 CLASS\r\nAttribute VB_Name = \"Classe\"\r\n", "m.xlsm") },
                { "Macro « Regles.Inconnue » introuvable dans le classeur", Requete("Regles.Inconnue", module, "m.xlsm") },
            };
            foreach (var c in cas)
            {
                Assert.Equal(c.Key, Appel.Erreur(c.Value));
                // After each refusal, no .xlsm or .xlsx copy exists.
                Assert.False(File.Exists(Sortie("m.xlsm")) || File.Exists(Sortie("m.xlsx")));
                // The work folder, if it was created, holds no leftover file.
                Assert.Empty(Directory.Exists(travail) ? Directory.GetFiles(travail) : new string[0]);
            }
        }
    }
}
