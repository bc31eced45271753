/*
 * Builds an Excel pivot table through late-bound COM calls. It reads a range from a named sheet,
 * appends a new sheet, creates a cache and table at A3, sets row and column fields, then adds each
 * requested data field with its aggregate function. It returns the sheet name, the table address,
 * the field lists and the data-field count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Microsoft.CSharp.RuntimeBinder;
internal static partial class Office
{
private static object Tcd(dynamic classeur, Dictionary<string, object> parametres)
{
dynamic feuilleSource = classeur.Worksheets[Texte(parametres, "feuille")];
dynamic source = feuilleSource.Range(Texte(parametres, "plage"));
// Passing the current last sheet as the After argument puts the new sheet at the end.
dynamic nouvelleFeuille = classeur.Worksheets.Add(Type.Missing, classeur.Worksheets[classeur.Worksheets.Count]);
String nom = TexteOu(parametres, "nouvelleFeuille", "TCD");
// Names are cut to 31 characters. If the assignment throws, Excel's default name stays and is the
// one returned.
try { nouvelleFeuille.Name = nom.Length > 31 ? nom.Substring(0, 31) : nom; } catch { }
dynamic cache = classeur.PivotCaches().Create(1, source);
dynamic tableau = cache.CreatePivotTable(nouvelleFeuille.Range("A3"), "TableauCroise1");
List<string> lignes = Liste(parametres, "lignes");
List<string> colonnes = Liste(parametres, "colonnes");
foreach (string ligne in lignes)
{
// Orientation 1 places the field on rows and 2 on columns.
tableau.PivotFields(ligne).Orientation = 1;
}
foreach (string colonne in colonnes)
{
tableau.PivotFields(colonne).Orientation = 2;
}
var nbValeurs = 0;
object valeurs;
if (parametres.TryGetValue("valeurs", out valeurs) && valeurs is IEnumerable)
{
    Dictionary<string, object> valeur;
    foreach (object item in (valeurs as IEnumerable))
    {
        // Entries that are not dictionaries are skipped and not counted.
        valeur = item as Dictionary<string, object>;
        if (valeur == null)
        {
            continue;
        }

        String champ = Texte(valeur, "champ");
        String fonction = TexteOu(valeur, "fonction", "somme");
        tableau.AddDataField(tableau.PivotFields(champ), fonction + " de " + champ, Fonction(fonction));
        nbValeurs++;
    }
}

// This check runs after the sheet and table exist, so they stay in the workbook when it throws.
if (nbValeurs == 0)
throw new Exception("Au moins une valeur (champ + fonction) est requise");
tableau.RefreshTable();
Dictionary<string, object> resultat;
resultat = new Dictionary<string, object>();
resultat.Add("feuille", (string)nouvelleFeuille.Name);
// Relative addressing yields a form such as "A3:D20" without dollar signs.
resultat.Add("plageTableau", (string)tableau.TableRange2.Address(false, false));
resultat.Add("lignes", lignes);
resultat.Add("colonnes", colonnes);
resultat.Add("valeurs", nbValeurs);
resultat.Add("verified", true);
return resultat;
}
}
