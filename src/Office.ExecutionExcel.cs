using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

internal static partial class Office
{
  private sealed partial class c
  {
    public void ar()
    {
      dynamic excel = null;
      dynamic classeur = null;
      try
      {
        excel = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
        uint num;
        Office.GetWindowThreadProcessId((IntPtr)(int) excel.Hwnd, out num);
        pid = (int) num;
        excel.Visible = false;
        excel.DisplayAlerts = false;
        excel.ScreenUpdating = false;
        excel.EnableEvents = false;
        excel.AskToUpdateLinks = false;
        excel.AutomationSecurity = 3;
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
        classeur.Save();
      }
      catch (Exception erreur2)
      {
        erreur = erreur2;
      }
      finally
      {
        try
        {
          bool flag2 = classeur != null;
          if (flag2)
          {
            classeur.Close(false);
          }
        }
        catch
        {
        }
        try
        {
          bool flag3 = excel != null;
          if (flag3)
          {
            excel.Quit();
          }
        }
        catch
        {
        }
        try
        {
          bool flag4 = classeur != null;
          if (flag4)
          {
            Marshal.FinalReleaseComObject(classeur);
          }
        }
        catch
        {
        }
        try
        {
          bool flag5 = excel != null;
          if (flag5)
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
