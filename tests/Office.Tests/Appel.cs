using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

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

        public static int Lancer(object requete, out Dictionary<string, object> reponse)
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
    }
}
