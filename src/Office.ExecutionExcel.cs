/*
 * Opens the workbook at sortie in a hidden Excel instance and applies the single operation named
 * by op: recalculation, a new chart, or, for any other value, a pivot table through Tcd. The
 * workbook is saved in place only after that operation succeeds. Errors go to erreur instead of
 * propagating. The finally block closes the workbook without saving, quits Excel and releases both
 * COM objects, each step guarded on its own.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

internal static partial class Office
{
  private sealed partial class ExecutionExcel
  {
    public void Executer()
    {
      dynamic excel = null;
      dynamic classeur = null;
      try
      {
        excel = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
        uint idProcessus;
        Office.GetWindowThreadProcessId((IntPtr)(int) excel.Hwnd, out idProcessus);
        pid = (int) idProcessus;
        excel.Visible = false;
        excel.DisplayAlerts = false;
        excel.ScreenUpdating = false;
        excel.EnableEvents = false;
        excel.AskToUpdateLinks = false;
        excel.AutomationSecurity = BarriereSurete();
        // Opens the output file itself, not a copy, so a successful operation changes sortie.
        classeur = excel.Workbooks.Open(sortie, 0, false);
        if (op == "excel_recalculer")
        {
          resultat = Office.Recalculer(excel, classeur);
        }
        else if (op == "excel_graphique")
        {
          resultat = Office.Graphique(classeur, a);
        }
        else
        {
          resultat = Office.Tcd(classeur, a);
        }
        // Not reached when an operation throws, so a failed operation leaves the file as it was.
        classeur.Save();
      }
      catch (Exception e)
      {
        erreur = e;
      }
      finally
      {
        try
        {
          if (classeur != null)
          {
            classeur.Close(false);
          }
        }
        catch
        {
        }
        try
        {
          if (excel != null)
          {
            excel.Quit();
          }
        }
        catch
        {
        }
        try
        {
          if (classeur != null)
          {
            Marshal.FinalReleaseComObject(classeur);
          }
        }
        catch
        {
        }
        try
        {
          if (excel != null)
          {
            Marshal.FinalReleaseComObject(excel);
          }
        }
        catch
        {
        }
      }
    }
  }
}
