/*
 * Tests pairing with the server and receiving from it, with a phone stub run by Entorno.Celular;
 * its exit code is 0 when accepted and 1 when refused. Some tests go through the whole tray and
 * its pairing window. Others use ConServidor, a bare Servidor built from Datos.Identidad, which
 * records every Llegada in a list and is shut down even when an assertion fails. Results are
 * checked in dispositivos.txt, in the received-files folder, in the notice forms and on the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tachan.Tests
{
    // Vincular y recibir, con el celular de stubs/ del otro lado.
    public class ServidorPruebas
    {
        /// <summary>
        /// A field initializer runs once per test instance, so each test gets its own phone state
        /// file in a new folder.
        /// </summary>
        readonly string estado = Path.Combine(Entorno.CarpetaNueva(), "celu.json");

        public ServidorPruebas() { Entorno.Preparar(); }

        [Fact]
        public void Se_vincula_con_el_codigo_de_la_ventana()
        {
            Entorno.ConBandeja(bandeja =>
            {
                Entorno.VincularConLaVentana(bandeja, estado);

                Assert.True(Entorno.Esperar(() => !Application.OpenForms.OfType<VentanaVinculo>().Any()));
                Assert.True(Entorno.Esperar(() => Application.OpenForms.OfType<Aviso>().Any(a => a.Visible && a.Controls.OfType<Label>().Any(l => l.Text == Textos.T("listo") + ": Moto"))));
                // Splitting the JSON on quotes turns "token": "abc" into the pieces token, ": ",
                // abc. After SkipWhile, ElementAt(2) is therefore the token's value.
                string token = File.ReadAllText(estado).Split('"').SkipWhile(s => s != "token").ElementAt(2);
                string[] guardado = File.ReadAllLines(Path.Combine(Datos.Carpeta, "dispositivos.txt")).Single().Split('\t');
                // dispositivos.txt must hold exactly one tab-separated line. Its fields after the
                // first must be the name and the hash of the token, so the plain token is never
                // stored.
                Assert.Equal(new[] { "Moto", Datos.HashToken(token) }, guardado.Skip(1));
            });
        }

        // Un servidor como el de la bandeja, con lo que llega anotado.
        static void ConServidor(Action<Servidor, List<Recibido>> prueba)
        {
            Servidor servidor = new Servidor(Datos.Identidad());
            List<Recibido> llegadas = new List<Recibido>();
            // Each arrival is appended to llegadas, so tests can check what arrived, or that
            // nothing did.
            servidor.Llegada += llegadas.Add;
            servidor.Arrancar();
            try { prueba(servidor, llegadas); }
            finally { servidor.Apagar(); }
        }

        [Fact]
        public void Un_secreto_sirve_para_un_solo_intento()
        {
            ConServidor((servidor, llegadas) =>
            {
                int agotados = 0;
                servidor.SecretoAgotado += () => agotados++;
                // Opens two pairing secrets in a row before any phone tries them.
                string viejo = servidor.AbrirVinculo(), nuevo = servidor.AbrirVinculo();
                // The older secret is refused, and SecretoAgotado fires exactly once.
                Assert.Equal(1, Entorno.Celular(estado, "vincular", viejo, "Moto"));
                Assert.Equal(1, agotados);
                // After that failed attempt, the newer secret is refused too, and no device ends
                // up stored.
                Assert.Equal(1, Entorno.Celular(estado, "vincular", nuevo, "Moto"));
                Assert.Empty(Datos.Dispositivos);
            });
        }

        [Fact]
        public void Lo_que_manda_un_celu_vinculado_queda_en_la_carpeta_y_en_el_portapapeles()
        {
            string foto = Path.Combine(Entorno.CarpetaNueva(), "foto.png");
            // A blank 320x200 bitmap saved as PNG gives a real image file to send.
            using (Bitmap b = new Bitmap(320, 200)) b.Save(foto);
            Entorno.ConBandeja(bandeja =>
            {
                Entorno.VincularConLaVentana(bandeja, estado);
                Assert.Equal(0, Entorno.Celular(estado, "enviar", "--texto", "hola"));
                Assert.Equal(0, Entorno.Celular(estado, "enviar", foto));

                Assert.True(Entorno.Esperar(() => Application.OpenForms.OfType<Aviso>().Any(a => a.Visible && a.Controls.OfType<Label>().Any(l => l.Text == "foto.png"))));
                Aviso aviso = Application.OpenForms.OfType<Aviso>().Single();
                // The notice for the image must show a preview, not only the file name.
                Assert.NotNull(aviso.Controls.OfType<PictureBox>().Single().Image);
                // The received copy must match the sent file byte for byte.
                Assert.Equal(File.ReadAllBytes(foto), File.ReadAllBytes(Path.Combine(Datos.Recibidos, "foto.png")));
                Assert.Equal("hola", Entorno.Pegado());
            });
        }

        [Fact]
        public void Un_token_equivocado_o_un_id_desconocido_no_guardan_nada()
        {
            ConServidor((servidor, llegadas) =>
            {
                Assert.Equal(0, Entorno.Celular(estado, "vincular", servidor.AbrirVinculo(), "Moto"));
                string bien = File.ReadAllText(estado), id = Datos.Dispositivos.Single().Id;
                // Putting a 0 at the start of the token value changes the token but keeps the
                // device id. The next rewrite does the opposite: it keeps the token and swaps the
                // id.
                File.WriteAllText(estado, bien.Replace("\"token\": \"", "\"token\": \"0"));
                Assert.Equal(1, Entorno.Celular(estado, "enviar", "--texto", "hola"));
                File.WriteAllText(estado, bien.Replace(id, "desconocido"));
                Assert.Equal(1, Entorno.Celular(estado, "enviar", estado));
                Assert.Empty(llegadas);
                // Neither refused send may add an arrival or even create the received-files
                // folder.
                Assert.False(Directory.Exists(Datos.Recibidos));
            });
        }

        [Fact]
        public void Un_archivo_con_el_mismo_nombre_no_pisa_al_anterior()
        {
            string nota = Path.Combine(Entorno.CarpetaNueva(), "nota.txt");
            ConServidor((servidor, llegadas) =>
            {
                Assert.Equal(0, Entorno.Celular(estado, "vincular", servidor.AbrirVinculo(), "Moto"));
                // Sends two files with the same name and different contents.
                foreach (string texto in new[] { "uno", "dos" })
                {
                    File.WriteAllText(nota, texto);
                    Assert.Equal(0, Entorno.Celular(estado, "enviar", nota));
                }
                Assert.Equal(new[] { "uno", "dos" }, llegadas.Select(r => File.ReadAllText(r.Ruta)));
                // The second file is saved as "nota (2).txt" instead of overwriting the first.
                Assert.Equal(Path.Combine(Datos.Recibidos, "nota (2).txt"), llegadas[1].Ruta);
            });
        }
    }
}
