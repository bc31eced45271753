/*
 * Runs one Access or Excel request per process run. Main decodes the base64 JSON argument, reads
 * "op" and dispatches to a handler, then writes a single JSON object holding ok with either result
 * or error, and returns 0 or 1. Texte, TexteOu, Entier and Liste read typed fields from the
 * decoded dictionary. For Excel, the source workbook is copied to the output path, Excel is driven
 * through COM on a separate thread with a time limit, and on failure or timeout the Excel process
 * is stopped and the copy removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Opérations Access / Excel, hors du processus desktop.
/// Protocole : argv[0] = requête JSON en base64 ; sortie = un objet JSON
/// (ok / result ou ok / error) ; code retour 0 = succès, 1 = échec. Les
/// opérations Excel travaillent sur une copie du classeur : la source n'est
/// jamais rouverte pour l'écriture.
/// </summary>
internal static partial class Office {
  /// <summary>
  /// A missing argv[0] throws inside the try, so it is reported as an error object with exit code 1
  /// like any other failure.
  /// </summary>
  static int Main(string[] argv) {
    // UTF-8 output keeps accented messages and cell text intact in the JSON written to stdout.
    Console.OutputEncoding = Encoding.UTF8;
    try {
      string texte = Encoding.UTF8.GetString(Convert.FromBase64String(argv[0]));
      // The cast requires the JSON root to be an object; an array or scalar root throws
      // InvalidCastException and is reported as an error.
      Dictionary<string, object> argument = (Dictionary<string, object>)Json.DeserializeObject(texte);
      string op = Texte(argument, "op");
      object sortie;
      if (op == "access_schema") sortie = AccessSchema(Texte(argument, "source"));
      else if (op == "access_select") sortie = AccessSelect(Texte(argument, "source"), Texte(argument, "sql"), Entier(argument, "limite", 200));
      else if (op == "excel_recalculer" || op == "excel_graphique" || op == "excel_tcd") sortie = Excel(op, argument);
      else if (op == "excel_macro") sortie = Macro(argument);
      else throw new Exception("Opération Office inconnue");
      Console.Out.Write(Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "result", sortie } }));
      return 0;
    } catch (Exception anomalie) {
      // Only the innermost message is reported, so wrapper exceptions from reflection or dynamic
      // COM calls don't hide the actual cause.
      Exception profond = anomalie;
      while (profond.InnerException != null) profond = profond.InnerException;
      Console.Out.Write(Json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", profond.Message } }));
      return 1;
    }
  }

  /// <summary>
  /// Required string field: a missing, null, non-string or empty value throws "&lt;cle&gt; requis",
  /// so a number such as 5 is rejected rather than converted.
  /// </summary>
  static string Texte(Dictionary<string, object> argument, string cle) {
    object valeur;
    if (!argument.TryGetValue(cle, out valeur) || valeur == null || !(valeur is string) || ((string)valeur).Length == 0)
      throw new Exception(cle + " requis");
    return (string)valeur;
  }

  /// <summary>
  /// Optional string field with the same checks as Texte, but it returns defaut instead of
  /// throwing; an absent "titre" yields "".
  /// </summary>
  static string TexteOu(Dictionary<string, object> argument, string cle, string defaut) {
    object valeur;
    return argument.TryGetValue(cle, out valeur) && valeur is string && ((string)valeur).Length > 0 ? (string)valeur : defaut;
  }

  /// <summary>
  /// An absent or null value gives defaut; anything else goes through Convert.ToInt32, so the
  /// string "30" becomes 30 and "abc" throws FormatException.
  /// </summary>
  static int Entier(Dictionary<string, object> argument, string cle, int defaut) {
    object valeur;
    if (!argument.TryGetValue(cle, out valeur) || valeur == null) return defaut;
    return Convert.ToInt32(valeur);
  }

  /// <summary>
  /// Accepts any non-string enumerable and keeps only non-empty strings, dropping numbers, nulls
  /// and empties; a missing key yields an empty list, which recalculation treats as "every used
  /// cell".
  /// </summary>
  static List<string> Liste(Dictionary<string, object> argument, string cle) {
    List<string> sortie = new List<string>();
    object valeur;
    if (argument.TryGetValue(cle, out valeur) && valeur is IEnumerable && !(valeur is string))
      foreach (object element in (IEnumerable)valeur)
        if (element is string && ((string)element).Length > 0) sortie.Add((string)element);
    return sortie;
  }

  const string AideVbom = "Excel refuse l'accès au projet VBA : l'option « Accès approuvé au modèle d'objet du projet VBA » n'est pas cochée. Pour l'activer vous-même : Excel → Fichier → Options → Centre de gestion de la confidentialité → Paramètres du Centre de gestion de la confidentialité… → Paramètres des macros → cocher « Accès approuvé au modèle d'objet du projet VBA ». myide Desktop ne modifie jamais ce réglage. Aucune macro n'a été exécutée, aucune copie gardée, source intacte.";

  /// <summary>
  /// The existence checks run before File.Copy, so an existing output file is never overwritten and
  /// the source is only read.
  /// </summary>
  static object Excel(string op, Dictionary<string, object> a) {
    string source = Texte(a, "source"), sortie = Texte(a, "sortie");
    if (!File.Exists(source)) throw new Exception("Classeur source introuvable");
    if (File.Exists(sortie)) throw new Exception("La copie de sortie existe déjà : rien n'est écrasé");
    File.Copy(source, sortie);
    // Timeout in seconds, clamped to [20,150]: absent gives 150, 10 becomes 20, 400 becomes 150.
    int delai = Math.Max(20, Math.Min(150, Entier(a, "delai", 150)));
    // resultat, erreur and pid are written by the worker thread and read here after Join; pid lets
    // this thread stop Excel even while the worker is stuck.
    object resultat = null;
    Exception erreur = null;
    int pid = 0;
    // COM work runs on its own thread so the caller can stop waiting after delai seconds, whatever
    // Excel is doing.
    Thread fil = new Thread(delegate () {
      dynamic excel = null;
      dynamic classeur = null;
      try {
        Type type = Type.GetTypeFromProgID("Excel.Application");
        if (type == null) throw new Exception("Outil absent du poste : Microsoft Excel n'est pas installé ou pas enregistré.");
        excel = Activator.CreateInstance(type);
        excel.Visible = false;
        excel.DisplayAlerts = false;
        // Macro security is set before any workbook is opened, so opening the copy runs none of
        // its macros.
        excel.AutomationSecurity = BarriereSurete();
        // Converts Excel's main window handle to its process id, so Arreter later stops exactly
        // this instance.
        uint lp; GetWindowThreadProcessId(new IntPtr((long)excel.Hwnd), out lp); pid = (int)lp;
        if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté (MsoAutomationSecurityForceDisable) : aucune macro du classeur n'a été exécutée.");
        // Opens the copy by absolute path; the source file itself is never opened.
        classeur = excel.Workbooks.Open(Path.GetFullPath(sortie), 0, false);
        if (classeur == null) throw new Exception("Classeur refusé : ouverture explicite impossible.");
        if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté après l'ouverture : aucune macro du classeur n'a été exécutée.");
        if (op == "excel_recalculer") {
          // A full rebuild recalculates every formula in the copy.
          excel.Calculation = -4135;
          classeur.ForceFullCalculation = true;
          excel.CalculateFullRebuild();
          List<string> cellules = Liste(a, "cellules");
          int revus = 0, ignores = 0;
          // With no cells listed, every cell in each sheet's UsedRange is visited, and sheets
          // whose UsedRange can't be read are skipped. Assigning NumberFormat to itself touches
          // each cell. A cell that rejects this counts as ignored, unless the error shows Excel is
          // gone, which is rethrown.
          if (cellules.Count == 0) {
            foreach (dynamic feuille in classeur.Worksheets) {
              dynamic zone = null;
              try { zone = feuille.UsedRange; } catch { zone = null; }
              if (zone == null) continue;
              foreach (dynamic c in zone) {
                Differe(excel, "AutomationSecurity", BarriereSurete());
                if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté pendant la lecture des cellules.");
                revus++;
                try { c.NumberFormat = c.NumberFormat; }
                catch (Exception ex) {
                  if (IsTimeout(ex)) throw;
                  ignores++;
                  continue;
                }
                if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté pendant la lecture des cellules.");
              }
            }
          } else {
            // Each reference is evaluated inside IFERROR, so an error result gives "" instead of
            // an exception; in this mode revues counts references and ignorees stays 0.
            foreach (string r in cellules) {
              excel.Evaluate("IFERROR(" + r + ",\"\")");
              Differe(excel, "AutomationSecurity", BarriereSurete());
              if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté pendant le recalcul des cellules.");
              revus++;
            }
          }
          resultat = new Dictionary<string, object> { { "classeur", Path.GetFileName(sortie) }, { "cellules", cellules.Count }, { "revues", revus }, { "ignorees", ignores }, { "mode", "recalcul forcé des formules dans une copie" } };
        } else if (op == "excel_graphique") {
          string feuille = Texte(a, "feuille"), portee = Texte(a, "portee"), genre = Texte(a, "type"), titre = TexteOu(a, "titre", "");
          dynamic ou = classeur.Worksheets[feuille];
          dynamic obj;
          // If Shapes.AddChart fails, a chart object is added at left 50, top 50, 420 by 240
          // points instead; either way SetSourceData then binds the range.
          try { obj = ou.Shapes.AddChart(2, portee); }
          catch { obj = ou.ChartObjects().Add(50, 50, 420, 240); }
          obj.Chart.ChartType = TypeGraphique(genre);
          obj.Chart.SetSourceData(ou.Range(portee));
          if (titre.Length > 0) { obj.Chart.HasTitle = true; obj.Chart.ChartTitle.Text = titre; }
          obj.Chart.HasAxis = true;
          // "graphiques" counts every shape on the sheet after the addition, including shapes that
          // were already there.
          resultat = new Dictionary<string, object> { { "classeur", Path.GetFileName(sortie) }, { "feuille", feuille }, { "portee", portee }, { "type", genre }, { "titre", titre }, { "graphiques", ou.Shapes.Count } };
        } else {
          string feuille = Texte(a, "feuille"), cible = Texte(a, "cible"), donnees = Texte(a, "donnees"), ligne = TexteOu(a, "ligne", ""), colonne = TexteOu(a, "colonne", ""), valeur = TexteOu(a, "valeur", ""), fonction = TexteOu(a, "fonction", "");
          dynamic ou = classeur.Worksheets[feuille];
          Differe(excel, "AutomationSecurity", BarriereSurete());
          if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté pendant la création du TCD : aucune macro du classeur n'a été exécutée.");
          // LigneOu turns an empty field list into null, so the matching orientation step below is
          // skipped.
          dynamic surLigne = LigneOu(excel, ou, ligne), surColonne = LigneOu(excel, ou, colonne), surValeur = LigneOu(excel, ou, valeur), cache = null, tableau = null, champ = null;
          Differe(excel, "AutomationSecurity", BarriereSurete());
          if (Differe(excel, "AutomationSecurity", BarriereSurete())) throw new Exception("Excel a refusé la barrière de sûreté pendant la création du TCD : aucune macro du classeur n'a été exécutée.");
          // A source containing "!" or "[" first tries the three-argument Create and falls back to
          // two arguments if that fails; other sources use two arguments directly.
          if (donnees.Contains("!") || donnees.Contains("[")) {
            try { cache = classeur.PivotCaches().Create(1, donnees, Type.Missing); }
            catch { cache = classeur.PivotCaches().Create(1, donnees); }
          } else cache = classeur.PivotCaches().Create(1, donnees);
          tableau = cache.CreatePivotTable(ou.Range(cible), "myide_tcd");
          // Row and column lists are comma-separated and trimmed, so "Region, Year" gives fields
          // "Region" and "Year". The value field is a single name, and fonction, when given, is
          // mapped by Fonction.
          if (surLigne != null) foreach (dynamic n in surLigne.Split(',')) { champ = tableau.PivotFields(n.Trim()); if (champ != null) champ.Orientation = 1; }
          if (surColonne != null) foreach (dynamic n in surColonne.Split(',')) { champ = tableau.PivotFields(n.Trim()); if (champ != null) champ.Orientation = 2; }
          if (surValeur != null) { champ = tableau.PivotFields(surValeur.Trim()); if (champ != null) { champ.Orientation = 4; if (fonction.Length > 0) champ.Function = Fonction(fonction); } }
          resultat = new Dictionary<string, object> { { "classeur", Path.GetFileName(sortie) }, { "feuille", feuille }, { "cible", cible }, { "source", donnees }, { "ligne", ligne }, { "colonne", colonne }, { "valeur", valeur }, { "fonction", fonction } };
        }
        // Saves only the copy, and only after every step above has succeeded.
        classeur.Save();
      } catch (Exception ex) {
        // A disconnection code means Excel stopped responding or was stopped, so the message
        // states the delay instead of the raw COM error.
        erreur = IsTimeout(ex) ? new Exception("Excel s'est bloqué après " + delai + " s : copie retirée, source intacte") : ex;
      } finally {
        // Cleanup errors are swallowed so they never replace erreur. Close(false) discards unsaved
        // changes, and Excel is stopped at once before its COM reference is released.
        if (classeur != null) { try { classeur.Close(false); } catch { } try { Marshal.FinalReleaseComObject(classeur); } catch { } }
        if (excel != null) { Arreter(pid, 0); try { Marshal.FinalReleaseComObject(excel); } catch { } }
      }
    });
    // Excel's COM objects are used from a single-threaded apartment thread.
    fil.SetApartmentState(ApartmentState.STA);
    fil.Start();
    // Join returns false on timeout; Excel is then stopped at once, otherwise it gets up to 15 s
    // to exit. If the worker never reached the Hwnd lookup, pid is still 0 and Arreter does
    // nothing.
    bool fini = fil.Join(TimeSpan.FromSeconds(delai));
    Arreter(pid, fini ? 15000 : 0);
    // On timeout or error the copy is removed, and the timeout message takes precedence over any
    // worker error.
    if (!fini || erreur != null) {
      Retirer(sortie);
      if (!fini) throw new Exception("Excel n'a pas terminé en " + delai + " s : opération annulée, copie retirée, source intacte");
      throw erreur;
    }
    return resultat;
  }

  static Predicate<string> l;

  // msoAutomationSecurityForceDisable : aucune macro du classeur ne s'exécute.
  static int BarriereSurete() { return 3; }

  // Vrai quand la propriété de l'objet d'automatisation ne tient pas la valeur attendue (barrière refusée).
  static bool Differe(object objet, string propriete, int attendu) {
    // Reads the property by late-bound reflection and compares it as an int; for example, an
    // AutomationSecurity of 1 against an expected 3 returns true.
    object valeur = objet.GetType().InvokeMember(propriete, System.Reflection.BindingFlags.GetProperty, null, objet, null);
    return Convert.ToInt32(valeur) != attendu;
  }

  // Vrai quand le serveur d'automatisation a disparu ou ne répond plus (Excel bloqué puis arrêté).
  static bool IsTimeout(Exception ex) {
    // Walks the whole inner-exception chain; non-COM exceptions give code 0 and never match.
    for (; ex != null; ex = ex.InnerException) {
      uint code = ex is COMException ? (uint)((COMException)ex).ErrorCode : 0;
      if (code == 0x80010108 || code == 0x800706BA || code == 0x800706BE) return true; // RPC_E_DISCONNECTED, RPC_S_SERVER_UNAVAILABLE, RPC_S_CALL_FAILED
    }
    return false;
  }

  // Liste des champs donnée dans la requête, ou null quand elle est vide.
  static string LigneOu(object excel, object feuille, string texte) {
    return texte.Length > 0 ? texte : null;
  }

  static void Arreter(int pid, int attenteMs) {
    // A pid of 0 or less means no Excel process was identified.
    if (pid <= 0) return;
    try {
      Process fils = Process.GetProcessById(pid);
      // The name check avoids stopping an unrelated process that has reused the id.
      if (!fils.ProcessName.Equals("EXCEL", StringComparison.OrdinalIgnoreCase)) return;
      // With no wait, the process is killed at once; otherwise it gets attenteMs to exit before
      // being killed. Lookup or kill failures, such as a process that has already exited, are
      // ignored.
      if (attenteMs <= 0 || !fils.WaitForExit(attenteMs)) fils.Kill();
    } catch { }
  }

  /// <summary>
  /// Only the process id output is used; the returned thread id is discarded.
  /// </summary>
  [DllImport("user32.dll")]
  static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
}
