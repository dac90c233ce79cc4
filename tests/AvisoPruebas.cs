/*
 * Tests the pairing QR and the notice's open button on Entorno's shared UI thread. The QR test
 * decodes the saved qr.png and expects exactly the text of enlace.txt. The open test reads the log
 * of the fake explorer.exe, which appends each argument it receives.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tachan.Tests
{
    // El QR de la ventana de vincular y el aviso de lo que llegó.
    public class AvisoPruebas
    {
        public AvisoPruebas() { Entorno.Preparar(); }

        [Fact]
        public void El_qr_de_la_ventana_lleva_al_enlace()
        {
            Entorno.ConBandeja(bandeja =>
            {
                bandeja.AbrirVinculo();
                using (Bitmap qr = new Bitmap(Path.Combine(Datos.Carpeta, "qr.png")))
                    Assert.Equal(File.ReadAllText(Path.Combine(Datos.Carpeta, "enlace.txt")), new ZXing.BarcodeReader().Decode(qr)?.Text);
            });
        }

        [Fact]
        public void Abrir_solo_abre_lo_que_es_seguro_y_si_no_la_carpeta()
        {
            Directory.CreateDirectory(Datos.Recibidos);
            Entorno.EnLaVentana(() =>
            {
                Aviso aviso = new Aviso();
                Button abrir = aviso.Controls.OfType<Button>().Single(b => b.Text == Textos.T("abrir"));
                // The unsafe file comes first, so the log must list the folder before the photo.
                string[] nombres = { "virus.bat", "foto.jpg" };
                for (int n = 0; n < nombres.Length; n++)
                {
                    string ruta = Path.Combine(Datos.Recibidos, nombres[n]);
                    File.WriteAllText(ruta, "x");
                    aviso.Mostrar(new List<Recibido> { new Recibido { Ruta = ruta } }, true, null);
                    abrir.PerformClick();
                    // The fake explorer runs as a separate process, so the test waits until the
                    // log holds one line per click.
                    Assert.True(Entorno.Esperar(() => Entorno.Abierto().Length == n + 1));
                }
                // virus.bat leads to Datos.Recibidos and foto.jpg opens itself. Because Aviso
                // quotes the path, the script receives it unquoted.
                Assert.Equal(new[] { Datos.Recibidos, Path.Combine(Datos.Recibidos, "foto.jpg") }, Entorno.Abierto());
                aviso.Dispose();
            });
        }
    }
}
