using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using QRCoder;

namespace Tachan
{
    // El código QR del enlace para vincular. Lo arma QRCoder; acá solo se dibuja.
    class Qr
    {
        const int MargenDeQrCoder = 4; // QRCoder deja 4 módulos de blanco alrededor

        readonly List<BitArray> modulos;

        Qr(List<BitArray> modulos) { this.modulos = modulos; }

        public static Qr Crear(string texto)
        {
            using (QRCodeGenerator generador = new QRCodeGenerator())
            using (QRCodeData datos = generador.CreateQrCode(texto, QRCodeGenerator.ECCLevel.M))
                return new Qr(datos.ModuleMatrix);
        }

        // Módulos negros sobre blanco, de escala píxeles cada uno, con margen
        // módulos de blanco alrededor.
        public Image Imagen(int escala, int margen)
        {
            int lado = modulos.Count - 2 * MargenDeQrCoder;
            Bitmap imagen = new Bitmap((lado + 2 * margen) * escala, (lado + 2 * margen) * escala);
            using (Graphics g = Graphics.FromImage(imagen))
            {
                g.Clear(Color.White);
                for (int y = 0; y < lado; y++)
                    for (int x = 0; x < lado; x++)
                        if (modulos[y + MargenDeQrCoder][x + MargenDeQrCoder])
                            g.FillRectangle(Brushes.Black, (x + margen) * escala, (y + margen) * escala, escala, escala);
            }
            return imagen;
        }
    }
}
