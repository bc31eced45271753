using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Office.Tests
{
    /// <summary>
    /// Lance Office comme le fait son appelant : requête JSON en base64 dans argv[0],
    /// réponse JSON lue sur la sortie standard. Sous Mono, Main remplace Console.Out en
    /// fixant OutputEncoding : la sortie est donc captée au niveau du descripteur 1.
    /// </summary>
    static class Appel
    {
        static readonly object Verrou = new object();

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int source, int cible);
        [DllImport("libc")] static extern int close(int fd);

        static int Lancer(object requete, out Dictionary<string, object> reponse)
        {
            var json = new JavaScriptSerializer();
            string argument = Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(requete)));
            string fichier = Path.GetTempFileName();
            int code;
            lock (Verrou)
            {
                TextWriter avant = Console.Out;
                int sauve = dup(1);
                try
                {
                    using (var capture = new FileStream(fichier, FileMode.Open, FileAccess.Write))
                    {
                        dup2((int)capture.SafeFileHandle.DangerousGetHandle(), 1);
                        code = (int)Assembly.Load("Office").EntryPoint.Invoke(null, new object[] { new[] { argument } });
                        Console.Out.Flush();
                    }
                }
                finally { dup2(sauve, 1); close(sauve); Console.SetOut(avant); }
            }
            reponse = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(fichier, Encoding.UTF8).TrimStart('\uFEFF'));
            File.Delete(fichier);
            return code;
        }

        /// <summary>Réponse ok, code 0 : rend le résultat.</summary>
        public static Dictionary<string, object> Resultat(object requete)
        {
            Dictionary<string, object> reponse;
            int code = Lancer(requete, out reponse);
            object erreur;
            reponse.TryGetValue("error", out erreur);
            Assert.Null(erreur);
            Assert.Equal(0, code);
            return (Dictionary<string, object>)reponse["result"];
        }

        /// <summary>Réponse ok:false, code 1 : rend le message d'erreur.</summary>
        public static string Erreur(object requete)
        {
            Dictionary<string, object> reponse;
            Assert.Equal(1, Lancer(requete, out reponse));
            Assert.Equal(false, reponse["ok"]);
            return (string)reponse["error"];
        }
    }
}
