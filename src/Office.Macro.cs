/*
 * Macro checks the request, copies the source workbook to a uniquely named temporary file and runs
 * Execution on a background STA thread with a time limit. It then calls Arreter with the recorded
 * Excel pid, deletes the temporary copy, and either returns the result or deletes the output and
 * throws. Arguments, Procedure and CodeLanceur prepare the call. Valeur converts the returned
 * value, Retirer deletes files with retries, and Base opens Access connections for the Access
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static partial class Office {
  [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
  private static extern uint ProcessusFenetre(IntPtr fenetre, out int processus);
  private static object Macro(Dictionary<string, object> a) {
    string source = Texte(a, "source"), sortie = Texte(a, "sortie"), macro = Texte(a, "macro"), module = TexteOu(a, "module", "");
    if (!File.Exists(source)) throw new Exception("Classeur source introuvable");
    // The output must be a new .xlsm path, different from the source once both are made absolute,
    // ignoring case, and not already present on disk.
    if (!sortie.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase)) throw new Exception("La sortie doit être un nouveau classeur .xlsm");
    if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(sortie), StringComparison.OrdinalIgnoreCase)) throw new Exception("Une copie distincte est requise : la source n'est jamais modifiée");
    if (File.Exists(sortie)) throw new Exception("La copie de sortie existe déjà : rien n'est écrasé");
    string[] parties = macro.Split('.');
    // "Go" and "Module1.Go" pass; "a.b.c" or any part that fails NomVba is rejected.
    if (parties.Length > 2 || !Array.TrueForAll(parties, p => NomVba.IsMatch(p))) throw new Exception("Nom de macro invalide : « Macro » ou « Module.Macro »");
    List<object> arguments = Arguments(a);
    string nomModule = null, codeModule = null;
    if (module.Length > 0) {
      // A VERSION header at the start of any line marks an exported class module or form, which is
      // refused.
      if (Regex.IsMatch(module, @"^\s*VERSION\s+\d", RegexOptions.Multiline))
        throw new Exception("Seul un module standard (.bas) est pris en charge, pas un module de classe ni un formulaire");
      Match attribut = Regex.Match(module, @"^\s*Attribute\s+VB_Name\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase | RegexOptions.Multiline);
      // Without an Attribute VB_Name line, the module is named myideMacro.
      nomModule = attribut.Success ? attribut.Groups[1].Value : "myideMacro";
      // Module names are limited to 31 characters, stricter than NomVba's limit of 64.
      if (nomModule.Length > 31 || !NomVba.IsMatch(nomModule)) throw new Exception("Nom de module invalide (Attribute VB_Name)");
      // Converts line endings to \n so the pattern removes each Attribute VB_ line together with
      // its newline, then restores \r\n for the VBA editor.
      codeModule = Regex.Replace(module.Replace("\r\n", "\n"), @"^\s*Attribute\s+VB_[A-Za-z]+\s*=.*\n?", "", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace("\n", "\r\n");
    }
    // The timeout is clamped to 20–180 seconds, 180 by default: 5 becomes 20 and 600 becomes 180.
    int delai = Math.Max(20, Math.Min(180, Entier(a, "delai", 180)));
    string travail = TexteOu(a, "travail", Path.GetTempPath());
    Directory.CreateDirectory(travail);
    // A GUID file name with the source's extension keeps parallel runs apart and leaves the source
    // file unopened.
    travail = Path.Combine(travail, "myide-macro-" + Guid.NewGuid().ToString("N") + Path.GetExtension(source));
    File.Copy(source, travail);
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sortie)));
    Execution execution = new Execution { sortie = Path.GetFullPath(sortie), parties = parties, arguments = arguments, nomModule = nomModule, codeModule = codeModule, travail = travail };
    Thread fil = new Thread(execution.Executer);
    fil.IsBackground = true;
    // COM automation of Excel runs in a single-threaded apartment. Making it a background thread
    // keeps a hung run from holding the process open.
    fil.SetApartmentState(ApartmentState.STA);
    fil.Start();
    bool termine = fil.Join(TimeSpan.FromSeconds(delai));
    Arreter(execution.pid, termine ? 15000 : 0);
    // After a timeout, waits up to five more seconds for the thread to finish its cleanup.
    if (!termine) fil.Join(5000);
    Retirer(travail);
    // On timeout, on error, or when no output was written, any partial output file is deleted
    // before the cause is reported.
    if (!termine || execution.erreur != null || !File.Exists(sortie)) {
      Retirer(sortie);
      if (!termine) throw new Exception("La macro n'a pas terminé en " + delai + " s (boucle, MsgBox/InputBox en attente ou erreur de compilation VBA) : Excel arrêté, copie retirée, source intacte");
      // Rethrows the exception captured on the worker thread, with its own message.
      if (execution.erreur != null) throw execution.erreur;
      throw new Exception("Excel n'a pas enregistré la copie .xlsm");
    }
    return execution.resultat;
  }
  /// <summary>
  /// Tries up to 10 deletions, sleeping 300 ms after each failure, about 3 s in all. It then gives
  /// up silently; a missing file ends the loop at once.
  /// </summary>
  private static void Retirer(string chemin) {
    for (int i = 0; i < 10 && File.Exists(chemin); i++) {
      try { File.Delete(chemin); } catch { Thread.Sleep(300); }
    }
  }
  /// <summary>
  /// Reads the optional arguments list. A missing or null entry gives an empty list, and a string
  /// is refused even though it is enumerable. An 11th element throws, and a null element is
  /// refused.
  /// </summary>
  private static List<object> Arguments(Dictionary<string, object> a) {
    List<object> valeurs = new List<object>();
    object bruts;
    if (!a.TryGetValue("arguments", out bruts) || bruts == null) return valeurs;
    if (!(bruts is System.Collections.IEnumerable) || bruts is string) throw new Exception("arguments : liste attendue");
    foreach (object v in (System.Collections.IEnumerable)bruts) {
      if (valeurs.Count >= 10) throw new Exception("10 arguments au plus");
      if (v is string) { if (((string)v).Length > 2000) throw new Exception("Argument texte trop long (2000 caractères)"); valeurs.Add(v); }
      else if (v is bool || v is int || v is long) valeurs.Add(v);
      else if (v is decimal) valeurs.Add(Convert.ToDouble(v));
      else throw new Exception("Arguments acceptés : texte, nombre ou booléen");
    }
    return valeurs;
  }
  /// <summary>
  /// Returns the first standard or document module that has a procedure named nom. It checks that
  /// the procedure is public and that it accepts nbArguments, then returns its module, kind and
  /// module source.
  /// </summary>
  private static Dictionary<string, object> Procedure(dynamic projet, string nomModule, string nom, int nbArguments) {
    foreach (dynamic composant in projet.VBComponents) {
      int genre = Convert.ToInt32(composant.Type);
      if (genre != 1 && genre != 100) continue; // module standard ou module de document
      if (nomModule != null && !string.Equals((string)composant.Name, nomModule, StringComparison.OrdinalIgnoreCase)) continue;
      dynamic bloc = composant.CodeModule;
      int ligne;
      // ProcBodyLine throws when the module has no such procedure, and that module is then
      // skipped.
      try { ligne = Convert.ToInt32(bloc.ProcBodyLine(nom, 0)); } catch { continue; }
      StringBuilder declaration = new StringBuilder();
      int k = 0;
      // Joins up to 25 physical lines ending in " _" into one logical declaration.
      while (k < 25 && ligne + k <= Convert.ToInt32(bloc.CountOfLines)) {
        string l = (string)bloc.Lines(ligne + k, 1);
        declaration.Append(l.TrimEnd().TrimEnd('_')).Append(' ');
        if (!l.TrimEnd().EndsWith(" _")) break;
        k++;
      }
      // nom is inserted into the pattern as it is; NomVba already restricts it to letters, digits
      // and underscores.
      Match m = Regex.Match(declaration.ToString(), @"^\s*((?:(?:Public|Private|Friend|Static)\s+)*)(Sub|Function)\s+" + nom + @"\s*\(([^)]*)\)", RegexOptions.IgnoreCase);
      if (!m.Success) throw new Exception("« " + nom + " » n'est ni une Sub ni une Function");
      if (Regex.IsMatch(m.Groups[1].Value, @"\bPrivate\b", RegexOptions.IgnoreCase)) throw new Exception("« " + nom + " » est privée : seules les macros publiques s'exécutent");
      int min = 0, max = 0; bool avecParamArray = false;
      // For "a, Optional b, ParamArray c()", min is 1, max is 2 and a ParamArray is present, so
      // one or more arguments are accepted.
      foreach (string brut in m.Groups[3].Value.Split(',')) {
        string p = brut.Trim();
        if (p.Length == 0) continue;
        if (Regex.IsMatch(p, @"^ParamArray\b", RegexOptions.IgnoreCase)) { avecParamArray = true; continue; }
        max++;
        if (!Regex.IsMatch(p, @"^Optional\b", RegexOptions.IgnoreCase)) min++;
      }
      // For Sub F(a, Optional b), three arguments give "attend 1 à 2 argument(s), 3 fourni(s)".
      if (nbArguments < min || (!avecParamArray && nbArguments > max))
        throw new Exception("« " + nom + " » attend " + (min == max && !avecParamArray ? min.ToString() : (min + " à " + (avecParamArray ? "n" : max.ToString()))) + " argument(s), " + nbArguments + " fourni(s)");
      int total = Convert.ToInt32(bloc.CountOfLines);
      string corps = total > 0 ? (string)bloc.Lines(1, total) : "";
      // The whole module source is returned, cut to 50000 characters.
      if (corps.Length > 50000) corps = corps.Substring(0, 50000) + "\n…(tronqué)";
      Dictionary<string, object> cible = new Dictionary<string, object>();
      cible.Add("module", (string)composant.Name);
      cible.Add("nom", nom);
      cible.Add("genre", m.Groups[2].Value.Equals("Function", StringComparison.OrdinalIgnoreCase) ? "Function" : "Sub");
      cible.Add("code", corps);
      return cible;
    }
    throw new Exception("Macro « " + (nomModule != null ? nomModule + "." : "") + nom + " » introuvable dans le classeur");
  }
  /// <summary>
  /// Builds a VBA module with one public function, MyideLancer. It takes n ByVal Variant parameters
  /// and passes them on to the target. With n = 2, a Sub gives "Module1.Go p1, p2" and a Function
  /// gives "r = Module1.Go(p1, p2)".
  /// </summary>
  private static string CodeLanceur(Dictionary<string, object> cible, int n) {
    List<string> signature = new List<string>();
    List<string> transmission = new List<string>();
    for (int i = 1; i <= n; i++) { signature.Add("ByVal p" + i + " As Variant"); transmission.Add("p" + i); }
    string appel = (string)cible["genre"] == "Function"
      ? "r = " + cible["module"] + "." + cible["nom"] + "(" + string.Join(", ", transmission.ToArray()) + ")"
      : cible["module"] + "." + cible["nom"] + (n > 0 ? " " + string.Join(", ", transmission.ToArray()) : "");
    // A Sub leaves r Empty. Arrays and error values are turned into text before returning. Success
    // returns Array(0, "", "", r); the Echec handler returns the error number, description and
    // source.
    return "Option Explicit\r\nPublic Function MyideLancer(" + string.Join(", ", signature.ToArray()) + ") As Variant\r\n    Dim r As Variant\r\n    On Error GoTo Echec\r\n    " + appel + "\r\n    If IsArray(r) Then r = \"(tableau)\"\r\n    If IsError(r) Then r = \"(erreur Excel)\"\r\n    MyideLancer = Array(0, \"\", \"\", r)\r\n    Exit Function\r\nEchec:\r\n    MyideLancer = Array(Err.Number, Err.Description, Err.Source, Empty)\r\nEnd Function\r\n";
  }
  /// <summary>
  /// Keeps JSON-friendly values: dates become text, long strings are cut to 2000 characters, and
  /// float or decimal become double. Any other type is returned as its string form.
  /// </summary>
  private static object Valeur(object v) {
    if (v == null || v is DBNull) return null;
    if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss");
    if (v is string) return ((string)v).Length > 2000 ? ((string)v).Substring(0, 2000) + "…" : v;
    if (v is bool || v is int || v is long || v is short || v is byte) return v;
    if (v is double || v is float || v is decimal) return Convert.ToDouble(v);
    return Convert.ToString(v);
  }
  private static OleDbConnection Base(string source) {
    if (!File.Exists(source)) throw new Exception("Base Access introuvable");
    string extension = Path.GetExtension(source).ToLowerInvariant();
    // The extension check ignores case, so .MDB is accepted.
    if (extension != ".accdb" && extension != ".mdb") throw new Exception("Fichier .accdb ou .mdb requis");
    OleDbConnection c = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.16.0;Mode=Read;Persist Security Info=False;Data Source=" + source);
    // Tries the ACE 16.0 provider first and falls back to 12.0 if opening fails. A second failure
    // propagates to the caller.
    try { c.Open(); }
    catch { c = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Mode=Read;Persist Security Info=False;Data Source=" + source); c.Open(); }
    return c;
  }
}
