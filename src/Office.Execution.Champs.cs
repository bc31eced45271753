/*
 * Holds per-execution state in public mutable fields with no initializers, so the reference fields
 * start null: strings, a string array, an argument list, a string-keyed result map, an exception
 * and an integer.
 */
using System;
using System.Collections.Generic;

internal static partial class Office {
    private sealed partial class Execution {
        public string sortie;
        public string[] parties;
        public List<object> arguments;
        public string nomModule;
        public string codeModule;
        public string travail;
        public Dictionary<string, object> resultat;
        public Exception erreur;
        public int pid;
    }
}
