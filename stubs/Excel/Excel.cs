// Doublure d'Excel, ce n'est pas Excel : le modèle objet réduit aux membres qu'Office appelle.
// Le classeur est lu et écrit avec ClosedXML, qui calcule aussi les formules ; les graphiques
// et les tableaux croisés créés restent en mémoire et ne sont pas écrits dans le fichier.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ExcelSimule
{
    public class ApplicationExcel
    {
        internal readonly List<Classeur> Ouverts = new List<Classeur>();

        public ApplicationExcel() { Workbooks = new Classeurs(this); }

        public bool Visible { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool ScreenUpdating { get; set; }
        public bool EnableEvents { get; set; }
        public bool AskToUpdateLinks { get; set; }
        public int AutomationSecurity { get; set; }
        public int Calculation { get; set; }
        public Classeurs Workbooks { get; private set; }

        // L'id de ce processus : Office n'arrête qu'un processus nommé EXCEL, il laisse donc celui-ci.
        public int Hwnd { get { return Process.GetCurrentProcess().Id; } }

        public void CalculateFullRebuild() { foreach (Classeur c in Ouverts) c.Xl.RecalculateAllFormulas(); }

        // Évalue la formule dans la feuille active du dernier classeur ouvert.
        public object Evaluate(string formule) { return Classeur.FeuilleActive(Ouverts.Last().Xl).Evaluate(formule).ToString(); }

        /// <summary>
        /// N'exécute pas de VBA : vérifie que le module et la procédure nommés (« 'Classeur'!Module.Procedure »)
        /// existent dans un classeur ouvert, puis rend la forme de succès du lanceur d'Office, Array(0, "", "", Empty).
        /// </summary>
        public object Run(string macro, params object[] arguments)
        {
            Match m = Regex.Match(macro, @"^(?:'?(?<classeur>[^'!]+)'?!)?(?:(?<module>\w+)\.)?(?<nom>\w+)$");
            foreach (Classeur c in m.Success ? Ouverts : new List<Classeur>())
            {
                if (m.Groups["classeur"].Success && !string.Equals(c.Name, m.Groups["classeur"].Value, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (Composant composant in c.VBProject.VBComponents)
                    if ((!m.Groups["module"].Success || string.Equals(composant.Name, m.Groups["module"].Value, StringComparison.OrdinalIgnoreCase)) && composant.CodeModule.Declaration(m.Groups["nom"].Value) > 0)
                        return new object[] { 0, "", "", null };
            }
            throw new COMException("Impossible d'exécuter la macro « " + macro + " ». Il est possible que la macro ne soit pas disponible dans ce classeur.", unchecked((int)0x800A03EC));
        }

        public void Quit() { foreach (Classeur c in Ouverts.ToList()) c.Close(false); }
    }

    public class Classeurs
    {
        readonly ApplicationExcel application;

        internal Classeurs(ApplicationExcel application) { this.application = application; }

        /// <summary>
        /// majLiens and lectureSeule are ignored here; in Excel, a true ReadOnly argument opens the
        /// workbook read-only.
        /// </summary>
        public Classeur Open(string fichier, int majLiens, bool lectureSeule)
        {
            Classeur c = new Classeur(application, new XLWorkbook(fichier), Path.GetFileName(fichier));
            application.Ouverts.Add(c);
            return c;
        }
    }

    public class Classeur
    {
        readonly ApplicationExcel application;
        internal readonly XLWorkbook Xl;

        internal Classeur(ApplicationExcel application, XLWorkbook xl, string nom)
        {
            this.application = application;
            Xl = xl;
            Name = nom;
            VBProject = new ProjetVba();
            Worksheets = new Feuilles(xl.Worksheets.Select(f => new Feuille(f)).ToList());
        }

        public bool ForceFullCalculation { get; set; }
        public string Name { get; private set; }
        // Le projet VBA du fichier n'est pas lu : il part vide, et n'est pas écrit.
        public ProjetVba VBProject { get; private set; }
        public Feuilles Worksheets { get; private set; }

        public CachesTcd PivotCaches() { return new CachesTcd(Xl); }

        public void Save() { Xl.Save(); }

        public void SaveAs(string chemin, int format)
        {
            // The format argument is ignored and ClosedXML writes its own file type; Excel chooses
            // the file type from FileFormat.
            Xl.SaveAs(chemin);
            Name = Path.GetFileName(chemin);
        }

        public void Close(bool enregistrer)
        {
            if (enregistrer) Save();
            application.Ouverts.Remove(this);
            Xl.Dispose();
        }

        internal static IXLWorksheet FeuilleActive(XLWorkbook xl) { return xl.Worksheets.FirstOrDefault(f => f.TabActive) ?? xl.Worksheet(1); }
    }

    public class Feuilles : IEnumerable
    {
        readonly List<Feuille> feuilles;

        internal Feuilles(List<Feuille> feuilles) { this.feuilles = feuilles; }

        public int Count { get { return feuilles.Count; } }

        public Feuille this[string nom]
        {
            get
            {
                Feuille f = feuilles.FirstOrDefault(x => string.Equals(x.Xl.Name, nom, StringComparison.OrdinalIgnoreCase));
                if (f == null) throw new COMException("L'indice n'appartient pas à la sélection.", unchecked((int)0x8002000B)); // DISP_E_BADINDEX
                return f;
            }
        }

        public IEnumerator GetEnumerator() { return feuilles.GetEnumerator(); }
    }

    public class Feuille
    {
        internal readonly IXLWorksheet Xl;
        readonly Formes formes;

        internal Feuille(IXLWorksheet xl) { Xl = xl; formes = new Formes(xl); }

        /// <summary>
        /// An empty sheet gives null here, whereas Excel's UsedRange returns cell A1.
        /// </summary>
        public Plage UsedRange { get { IXLRange zone = Xl.RangeUsed(); return zone == null ? null : new Plage(zone); } }

        public Plage Range(string adresse) { return new Plage(Xl.Range(adresse)); }

        public Formes Shapes { get { return formes; } }

        public Formes ChartObjects() { return formes; }
    }

    public class Plage : IEnumerable
    {
        internal readonly IXLRange Xl;

        internal Plage(IXLRange xl) { Xl = xl; }

        public IEnumerator GetEnumerator() { return Xl.Cells().Select(c => new Cellule(c)).GetEnumerator(); }
    }

    public class Cellule
    {
        readonly IXLCell xl;

        internal Cellule(IXLCell xl) { this.xl = xl; }

        public string NumberFormat
        {
            get { return xl.Style.NumberFormat.Format; }
            set { if (value != NumberFormat) xl.Style.NumberFormat.Format = value; }
        }
    }

    // Les formes d'une feuille : ses images et les graphiques créés ici.
    public class Formes
    {
        readonly IXLWorksheet feuille;
        readonly List<ObjetGraphique> graphiques = new List<ObjetGraphique>();

        internal Formes(IXLWorksheet feuille) { this.feuille = feuille; }

        /// <summary>
        /// Pictures are counted with the charts, whereas Excel's ChartObjects counts charts only.
        /// </summary>
        public int Count { get { return feuille.Pictures.Count + graphiques.Count; } }

        /// <summary>
        /// Position and size are ignored, unlike Excel, which places the chart at the given
        /// coordinates.
        /// </summary>
        public ObjetGraphique Add(double gauche, double haut, double largeur, double hauteur)
        {
            ObjetGraphique g = new ObjetGraphique();
            graphiques.Add(g);
            return g;
        }
    }

    public class ObjetGraphique
    {
        public ObjetGraphique() { Chart = new Graphique(); }

        public Graphique Chart { get; private set; }
    }

    public class Graphique
    {
        public Graphique() { ChartTitle = new TitreGraphique(); }

        public int ChartType { get; set; }
        public bool HasTitle { get; set; }
        public bool HasAxis { get; set; }
        public TitreGraphique ChartTitle { get; private set; }
        internal Plage Source;

        public void SetSourceData(Plage source) { Source = source; }
    }

    public class TitreGraphique
    {
        public string Text { get; set; }
    }

    public class CachesTcd
    {
        readonly XLWorkbook classeur;

        internal CachesTcd(XLWorkbook classeur) { this.classeur = classeur; }

        // La source est une plage du classeur, « Feuille!A1:C9 », ou de la feuille active.
        public CacheTcd Create(int genre, string source)
        {
            IXLRange plage = source.Contains("!") ? classeur.Range(source) : Classeur.FeuilleActive(classeur).Range(source);
            if (plage == null) throw new COMException("Référence non valide : " + source, unchecked((int)0x800A03EC));
            return new CacheTcd(plage);
        }
    }

    public class CacheTcd
    {
        readonly IXLRange source;

        internal CacheTcd(IXLRange source) { this.source = source; }

        public TableauCroise CreatePivotTable(Plage destination, string nom)
        {
            // The destination and name are ignored; Excel places the pivot table at the
            // destination under that name.
            return new TableauCroise(source.FirstRow().Cells().Select(c => new ChampTcd(c.GetString())).ToList());
        }
    }

    public class TableauCroise
    {
        readonly List<ChampTcd> champs;

        internal TableauCroise(List<ChampTcd> champs) { this.champs = champs; }

        // Le champ dont le nom tête une colonne de la source, sinon null.
        public ChampTcd PivotFields(string nom) { return champs.FirstOrDefault(c => string.Equals(c.Name, nom, StringComparison.OrdinalIgnoreCase)); }
    }

    public class ChampTcd
    {
        internal readonly string Name;

        internal ChampTcd(string nom) { Name = nom; }

        public int Orientation { get; set; }
        public int Function { get; set; }
    }
}
