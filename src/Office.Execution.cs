/*
 * Runs one VBA procedure in a hidden Excel instance on the working copy and saves the result under
 * the output path. It optionally imports a standard module, finds the target with Procedure, and
 * adds a temporary launcher module built by CodeLanceur. The launcher calls the target and returns
 * a four-element status array. Executer runs on the STA thread that Macro starts, and it reports
 * only through pid, resultat and erreur instead of throwing. Its finally block closes and releases
 * the COM objects on every path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

/// <summary>
/// Moteur technique myide Office : automatisation COM locale contrôlée.
/// </summary>
static partial class Office
{
    sealed partial class Execution
    {
 /// <summary>
/// Exécute la macro demandée dans la copie de travail du classeur.
/// </summary>
    public void Executer()
    {
 dynamic app = null, bk = null;
 try
 {
app = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
// pid is recorded right after Excel starts, so Macro can pass it to Arreter even when the macro
// later hangs.
uint idProcessus; GetWindowThreadProcessId(new IntPtr((int)app.Hwnd), out idProcessus); pid = (int)idProcessus; app.Visible = false; app.DisplayAlerts = false; app.ScreenUpdating = false; app.EnableEvents = false; app.AskToUpdateLinks = false; app.AutomationSecurity = 1;
bk = app.Workbooks.Open(travail, 0, false);
 dynamic vbp; int nb;
 // Any failure to reach the VBA project, such as programmatic access being refused, is reported
 // with the AideVbom text.
 try { vbp = bk.VBProject; nb = (int)vbp.VBComponents.Count; }
 catch { throw new Exception(AideVbom); }
 if ((int)vbp.Protection == 1) throw new Exception("Projet VBA protégé par mot de passe : macro non exécutée");
 if (nomModule != null)
 {
// Refus d'écraser un composant de même nom.
foreach (var comp in vbp.VBComponents) { if (string.Equals((string)comp.Name, nomModule, StringComparison.OrdinalIgnoreCase)) throw new Exception("Un module « " + nomModule + " » existe déjà dans le classeur : changer Attribute VB_Name"); }
dynamic neuf = vbp.VBComponents.Add(1); neuf.Name = nomModule;
// An import whose code is blank still adds an empty module under that name.
if (codeModule.Trim().Length > 0) neuf.CodeModule.AddFromString(codeModule);
 }
// "Module1.Go" limits the search to Module1; "Go" alone passes null and searches every eligible
// component.
Dictionary<string, object> choix = Office.Procedure(vbp, (parties.Length==2?parties[0]:null), parties[parties.Length-1], arguments.Count);
// A random six-character suffix keeps the launcher name from clashing with existing modules. The
// quoted workbook name directs Run to this workbook even if its name contains spaces.
string nomLanceur = "myideLanceur" + Guid.NewGuid().ToString("N").Substring(0,6); dynamic modLanceur = vbp.VBComponents.Add(1); modLanceur.Name = nomLanceur; modLanceur.CodeModule.AddFromString(CodeLanceur(choix, arguments.Count)); string appelLanceur="'" + (string)bk.Name + "'!" + nomLanceur + ".MyideLancer";
List<object> args = new List<object>(); args.Add(appelLanceur); args.AddRange(arguments);
 Stopwatch minuterie = Stopwatch.StartNew();
 // Reflection passes a variable-length array to Run: the launcher name first, then each user
 // argument.
 object rep = ((object)app).GetType().InvokeMember("Run", System.Reflection.BindingFlags.InvokeMethod, null, app, args.ToArray());
 minuterie.Stop();
 // The launcher is removed before SaveAs, so the saved copy does not contain it.
 vbp.VBComponents.Remove(modLanceur);
 Array rs = rep as Array; if (rs == null || rs.Length < 4) throw new Exception("Réponse du lanceur VBA illisible");
 // Indexes from the array's lower bound rather than from 0. Element 0 is the error number, 1 the
 // description, 2 the source and 3 the return value.
 int bas = rs.GetLowerBound(0); int code = Convert.ToInt32(rs.GetValue(bas)); if (code != 0) throw new Exception("Erreur VBA " + code + " (" + Convert.ToString(rs.GetValue(bas + 2)) + ") : " + Convert.ToString(rs.GetValue(bas + 1)) + " — macro arrêtée après " + minuterie.ElapsedMilliseconds + " ms ; copie retirée, source intacte.");
 bk.SaveAs(sortie, 52);
 resultat = new Dictionary<string, object> { {"macro", choix["module"] + "." + choix["nom"] }, {"genre", choix["genre"]}, {"arguments", arguments.Count}, {"retour", Valeur(rs.GetValue(bas + 3))}, {"dureeMs", minuterie.ElapsedMilliseconds}, {"moduleImporte", nomModule}, {"codeModule", choix["code"]}, {"evenements","désactivés"}, {"verified", true} };
 }
 catch (Exception e) { erreur = e; }
 finally
 {
// Each cleanup step has its own try, so a failure to close still lets Quit and the COM releases
// run.
try { if (bk != null) { bk.Close(false); } } catch {}
try { if (app != null) { app.Quit(); } } catch {}
try { if (bk != null) Marshal.FinalReleaseComObject(bk); } catch {}
try { if (app != null) Marshal.FinalReleaseComObject(app); } catch {}
 }
    }
    }
}
