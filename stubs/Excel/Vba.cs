// Doublure d'Excel, ce n'est pas Excel : le projet VBA d'un classeur, réduit aux membres
// qu'Office appelle. Le code des modules est gardé en mémoire ; il n'est jamais exécuté.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ExcelSimule
{
    public class ProjetVba
    {
        public ProjetVba() { VBComponents = new Composants(); }

        public int Protection { get { return 0; } } // vbext_pp_none
        public Composants VBComponents { get; private set; }
    }

    public class Composants : IEnumerable
    {
        readonly List<Composant> composants = new List<Composant>();

        public int Count { get { return composants.Count; } }

        public Composant Add(int genre)
        {
            Composant c = new Composant(genre, "Module" + (composants.Count + 1));
            composants.Add(c);
            return c;
        }

        public void Remove(Composant composant) { composants.Remove(composant); }

        public IEnumerator GetEnumerator() { return composants.GetEnumerator(); }
    }

    public class Composant
    {
        internal Composant(int genre, string nom) { Type = genre; Name = nom; CodeModule = new ModuleCode(); }

        public string Name { get; set; }
        public int Type { get; private set; }
        public ModuleCode CodeModule { get; private set; }
    }

    public class ModuleCode
    {
        readonly List<string> lignes = new List<string>();

        public int CountOfLines { get { return lignes.Count; } }

        public void AddFromString(string code) { lignes.AddRange(code.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')); }

        public string Lines(int debut, int nombre) { return string.Join("\r\n", lignes.Skip(debut - 1).Take(nombre)); }

        // La ligne qui déclare la Sub ou la Function ; une erreur quand il n'y en a pas, comme dans Excel.
        public int ProcBodyLine(string nom, int genre)
        {
            int ligne = Declaration(nom);
            if (ligne == 0) throw new COMException("Sub ou Function non définie : " + nom, unchecked((int)0x800A0023));
            return ligne;
        }

        internal int Declaration(string nom)
        {
            Regex declaration = new Regex(@"^\s*((Public|Private|Friend|Static)\s+)*(Sub|Function)\s+" + Regex.Escape(nom) + @"\b", RegexOptions.IgnoreCase);
            return lignes.FindIndex(l => declaration.IsMatch(l)) + 1;
        }
    }
}
