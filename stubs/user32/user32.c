/* Doublure de user32.dll pour Office.exe sous Mono, hors de Windows : ce n'est pas Windows.
   GetWindowThreadProcessId rend comme id de processus la « fenêtre » reçue : l'Excel simulé
   (stubs/Excel) donne pour Hwnd l'id de son propre processus, dont le fil principal porte
   le même id sous Linux. */
#include <stdint.h>

uint32_t GetWindowThreadProcessId(intptr_t fenetre, uint32_t *processus)
{
    if (processus)
        *processus = (uint32_t)fenetre;
    return (uint32_t)fenetre;
}
