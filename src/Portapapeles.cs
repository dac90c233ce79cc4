using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tachan
{
    // Lo que se trae queda en el portapapeles para pegarlo con Ctrl+V donde se
    // necesite. SetDataObject con copia: los datos quedan aunque Tachán se cierre.
    static class Portapapeles
    {
        public static bool Copiar(IList<Recibido> tanda)
        {
            using (Bitmap imagen = UltimaImagen(tanda, out string _)) return Copiar(tanda, imagen);
        }
        // La última imagen de la tanda que se pueda abrir.
        public static Bitmap UltimaImagen(IList<Recibido> tanda, out string origen)
        {
            // Newest first, so the last image that opens wins. Each failed one costs a GDI+ try
            // and a WIC try.
            foreach (string ruta in tanda.Where(r => r.Ruta != null).Select(r => r.Ruta).Reverse())
            {
                Bitmap imagen = Imagenes.Abrir(ruta);
                if (imagen != null) { origen = ruta; return imagen; }
            }
            origen = null; return null;
        }
        // Los archivos como lista para pegar, la imagen si la hay y el último texto.
        public static bool Copiar(IList<Recibido> tanda, Bitmap imagen)
        {
            try
            {
                DataObject datos = new DataObject();
                string[] rutas = tanda.Where(r => r.Ruta != null).Select(r => r.Ruta).ToArray();
                if (rutas.Length != 0)
                {
                    StringCollection col = new StringCollection();
                    col.AddRange(rutas);
                    datos.SetFileDropList(col);
                    // The image is only added alongside file paths; a batch with text only never
                    // carries an image.
                    if (imagen != null) datos.SetImage(imagen);
                }
                // Only the last non-null text is kept. An empty string is not put on the
                // clipboard.
                string texto = tanda.LastOrDefault(r => r.Texto != null)?.Texto;
                if (!string.IsNullOrEmpty(texto)) datos.SetText(texto);
                // Tries 10 times, 100 ms apart. After that an ExternalException gives false.
                Clipboard.SetDataObject(datos, true, 10, 100);
                return true;
            }
            catch (ExternalException) { return false; } // el portapapeles lo tiene otro programa
        }

        [DllImport("user32.dll")]
        static extern void keybd_event(byte tecla, byte scan, uint marcas, UIntPtr extra);

        // Ctrl+V en la ventana de adelante.
        public static void ApretarPegar()
        {
            keybd_event(0x11, 0, 0, UIntPtr.Zero);                     // abajo: Ctrl
            keybd_event(0x56, 0, 0, UIntPtr.Zero);                     // abajo: V
            keybd_event(0x56, 0, 2, UIntPtr.Zero);                     // arriba
            // Ctrl goes up last, so the target sees V while Ctrl is still held.
            keybd_event(0x11, 0, 2, UIntPtr.Zero);
        }
    }
}
