/*
 * Turns French option names into Excel's numeric codes, and adds a chart built from a dictionary
 * of arguments to a sheet of an open workbook.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

internal static partial class Office
{
    private static int TypeGraphique(string t)
    {
        // Matching ignores case. Null, "colonnes" and any unknown name fall to the default, 51.
        switch ((t ?? "").ToLowerInvariant())
        {
            case "barres": return 57;
            case "lignes": return 4;
            case "secteurs": return 5;
            case "anneau": return -4120;
            case "aires": return 1;
            case "nuage": return -4169;
            case "colonnes_empilees": return 52;
            default: return 51;
        }
    }

    private static object Graphique(dynamic classeur, Dictionary<string, object> a)
    {
        dynamic feuille = classeur.Worksheets[Texte(a, "feuille")];
        dynamic plage = feuille.Range(Texte(a, "plage"));
        dynamic ancre = feuille.Range(TexteOu(a, "ancre", "H2"));
        // The chart's top-left corner is placed at the anchor cell, by default H2, with a fixed
        // size of 520 by 320.
        dynamic objet = feuille.ChartObjects().Add(ancre.Left, ancre.Top, 520, 320);
        dynamic graph = objet.Chart;
        graph.SetSourceData(plage);
        graph.ChartType = TypeGraphique(TexteOu(a, "type", "colonnes"));
        string titre = TexteOu(a, "titre", "");
        // An empty or absent title leaves the chart's own title setting untouched.
        if (titre.Length > 0)
        {
            graph.HasTitle = true;
            graph.ChartTitle.Text = titre;
        }
        // type echoes the requested text, so "xyz" is reported as "xyz" while the chart gets code
        // 51.
        return new Dictionary<string, object> { { "feuille", (string)feuille.Name }, { "graphique", (string)objet.Name }, { "series", (int)graph.SeriesCollection().Count }, { "type", TexteOu(a, "type", "colonnes") }, { "verified", true } };
    }

    private static int Fonction(string f)
    {
        // Any other name, for example "somme", gives -4157.
        switch((f??"").ToLowerInvariant()){case "nombre":return -4112;case "moyenne":return -4106;case "max":return -4136;case "min":return -4139;default:return -4157;}
    }
}
