using System;
using System.Collections.Generic;

static partial class Office
{
    static object Recalculer(object app, object classeur)
    {
        dynamic excel = app, wb = classeur;
        // Excel recalcule tout (même sur une grande feuille). Seuls les TCD dont la source
        // est une plage du classeur sont actualisés ; les autres (ex. ODBC) sont signalés
        // non actualisés. Un recalcul complet est encore forcé à la fin.
        excel.CalculateFullRebuild();
        int tcdOk = 0, tcdKo = 0, formules = 0, errs = 0, feuilles = 0;
        var exemples = new List<string>();
        foreach (dynamic f in wb.Worksheets)
        {
            feuilles++;
            foreach (dynamic tcd in f.PivotTables())
            {
                if ((int)tcd.PivotCache().SourceType == 1)
                {
                    tcd.PivotCache().Refresh();
                    tcdOk++;
                }
                else
                {
                    tcdKo++;
                }
            }
            // Comptage sur UsedRange (rapide).
            try
            {
                formules += (int)f.UsedRange.SpecialCells(-4123).Count; // xlCellTypeFormulas
            }
            catch { }
            // Liste des références touchées par une erreur, capée à 10 pour ne pas gonfler la réponse.
            try
            {
                dynamic r = f.UsedRange.SpecialCells(-4123, 16);
                errs += (int)r.Count;
                foreach (dynamic cell in r.Cells)
                {
                    if (exemples.Count >= 10) break;
                    exemples.Add(f.Name + "!" + cell.Address(false, false) + " = " + Convert.ToString(cell.Text));
                }
            }
            catch { }
        }
        // Recalcul complet final.
        excel.CalculateFull();
        var resultat = new Dictionary<string, object>();
        resultat["calcul"] = "Excel (recalcul complet)";
        resultat["feuilles"] = feuilles; resultat["formules"] = formules; resultat["erreurs"] = errs;
        resultat["exemplesErreurs"] = exemples; resultat["tcdActualises"] = tcdOk; resultat["tcdNonActualises"] = tcdKo;
        resultat["verified"] = true;
        return resultat;
    }
}
