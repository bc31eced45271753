// Doublure d'Excel, ce n'est pas Excel : enregistre l'Excel simulé de ce projet pour le ProgID
// « Excel.Application », puis lance Office.exe dans ce processus avec les mêmes arguments.
using System;
using System.Reflection;
using HarmonyLib;

namespace ExcelSimule
{
    public static class Programme
    {
        static bool enregistre;

        /// <summary>
        /// Type.GetTypeFromProgID rend ApplicationExcel pour « Excel.Application » ; les autres
        /// ProgID passent à la méthode d'origine.
        /// </summary>
        public static void Enregistrer()
        {
            lock (typeof(Programme))
            {
                if (enregistre) return;
                new Harmony("ExcelSimule").Patch(typeof(Type).GetMethod("GetTypeFromProgID", new[] { typeof(string) }),
                    prefix: new HarmonyMethod(typeof(Programme).GetMethod("ProgId", BindingFlags.NonPublic | BindingFlags.Static)));
                enregistre = true;
            }
        }

        static bool ProgId(string __0, ref Type __result)
        {
            if (!string.Equals(__0, "Excel.Application", StringComparison.OrdinalIgnoreCase)) return true;
            __result = typeof(ApplicationExcel);
            return false;
        }

        static int Main(string[] args)
        {
            Enregistrer();
            return (int)Assembly.Load("Office").EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
