/* Stand-in de las funciones de Windows (dwmapi.dll y user32.dll) que Tachán
   llama desde sus ventanas. Mono no tiene esas DLL: carga lib<nombre>.so de la
   carpeta del .exe, y el build hace con este archivo libdwmapi.so y libuser32.so. */
#include <stdio.h>
#include <stdint.h>

/* El tema oscuro de la barra de título: acá no hay barra que pintar. */
int DwmSetWindowAttribute(void *ventana, int atributo, int *valor, int tamano) { return 0; }

/* BCM_SETSHIELD y compañía: nada que hacer. */
intptr_t SendMessage(void *ventana, int mensaje, intptr_t w, intptr_t l) { return 0; }

/* Dice qué tecla se apretó o se soltó, para ver el "Pegar solo". */
void keybd_event(unsigned char tecla, unsigned char scan, unsigned int marcas, uintptr_t extra)
{
    printf("keybd_event: tecla 0x%02x %s\n", tecla, (marcas & 2) ? "arriba" : "abajo");
    fflush(stdout);
}
