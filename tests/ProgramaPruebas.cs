/*
 * Tests the tray program and Tachan.exe. Some tests start the executable as its own process with a
 * fresh data folder and a flag. Others run the tray in-process through Entorno.ConBandeja and
 * click its menu items by key. Each test then checks the result outside the UI: files under the
 * data folder, the firewall rule, or whether the server's port still accepts connections.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace Tachan.Tests
{
    // Los trabajos de la bandeja y de Tachan.exe: arrancar, el menú, el
    // firewall, desinstalar y salir.
    public class ProgramaPruebas
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Preparar runs before every test.
        /// </summary>
        public ProgramaPruebas() { Entorno.Preparar(); }

        [Fact]
        public void Arranca_con_la_ventana_de_vincular_y_se_queda()
        {
            string datos = Entorno.CarpetaNueva();
            using (Process p = Entorno.Tachan(datos))
                try
                {
                    string[] escritos = { "puerto.txt", "enlace.txt", "qr.png", "sonido.wav" };
                    // Waits up to 30000 ms for all four files to appear in the data folder.
                    Assert.True(Entorno.Esperar(() => escritos.All(f => File.Exists(Path.Combine(datos, f))), 30000));
                    // One second later the process must still be running, so it stays open after
                    // writing its files.
                    Assert.False(p.WaitForExit(1000));
                }
                finally { p.Kill(); }
        }

        [Fact]
        public void Desvincular_lo_saca_y_lo_rechaza_desde_entonces()
        {
            string estado = Path.Combine(Entorno.CarpetaNueva(), "celu.json");
            Entorno.ConBandeja(bandeja =>
            {
                Entorno.VincularConLaVentana(bandeja, estado);
                // Pairing counts as finished once no VentanaVinculo form is open.
                Assert.True(Entorno.Esperar(() => Application.OpenForms.OfType<VentanaVinculo>().Count() == 0));

                ContextMenuStrip menu = Entorno.Menu(bandeja);
                menu.Show();
                ToolStripMenuItem celus = (ToolStripMenuItem)Entorno.Item(bandeja, "vinculados");
                ((ToolStripMenuItem)celus.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Moto")).DropDownItems[0].PerformClick();
                menu.Close();

                Assert.DoesNotContain("Moto", File.ReadAllText(Path.Combine(Datos.Carpeta, "dispositivos.txt")));
                // Exit code 1 means the phone stub, using the same saved state, is now refused.
                Assert.Equal(1, Entorno.Celular(estado, "enviar", "--texto", "hola"));
            });
        }

        [Fact]
        public void Los_ajustes_quedan_para_la_proxima_vez()
        {
            Entorno.ConBandeja(bandeja =>
            {
                Entorno.Item(bandeja, "pegar").PerformClick();
                Entorno.Item(bandeja, "sonido").PerformClick();
            });
            // Sets the in-memory values opposite to what the clicks saved, so only Cargar can
            // bring back PegarSolo true and Sonido false.
            Datos.PegarSolo = false;
            Datos.Sonido = true;
            Datos.Cargar();
            try
            {
                Assert.True(Datos.PegarSolo);
                Assert.False(Datos.Sonido);
            }
            finally
            {
                // Writes PegarSolo false and Sonido true back to disk so later tests start from
                // those values.
                Datos.PegarSolo = false;
                Datos.Sonido = true;
                Datos.GuardarAjustes();
            }
        }

        [Fact]
        public void Abrir_carpeta_la_abre_en_el_explorador()
        {
            Entorno.ConBandeja(bandeja =>
            {
                Entorno.Item(bandeja, "carpeta").PerformClick();
                // Entorno.Abierto reports what was opened. The test waits until it includes the
                // received-files folder.
                Assert.True(Entorno.Esperar(() => Entorno.Abierto().Contains(Datos.Recibidos)));
                Assert.True(Directory.Exists(Datos.Recibidos));
            });
        }

        [Fact]
        public void Salir_cierra_la_bandeja_y_el_servidor()
        {
            int puerto = 0;
            // Reads the port while the tray is running. Once ConBandeja returns, connecting to
            // that port must throw, so the server stopped along with the tray.
            Entorno.ConBandeja(bandeja => puerto = int.Parse(File.ReadAllText(Path.Combine(Datos.Carpeta, "puerto.txt"))));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", puerto));
        }

        [Fact]
        public void Permitir_en_la_red_agrega_la_regla_del_firewall()
        {
            // The rule must be absent at first, so the assertion after the run shows that
            // --firewall added it.
            Assert.False(Firewall.Permitido());
            using (Process p = Entorno.Tachan(Entorno.CarpetaNueva(), "--firewall")) Assert.True(p.WaitForExit(30000));
            Assert.True(Firewall.Permitido());
        }

        [Fact]
        public void Desinstalar_borra_los_datos()
        {
            string datos = Entorno.CarpetaNueva();
            // The folder holds a file, so --desinstalar must delete the whole folder and its
            // contents.
            File.WriteAllText(Path.Combine(datos, "ajustes.txt"), "pegar=1");
            using (Process p = Entorno.Tachan(datos, "--desinstalar")) Assert.True(p.WaitForExit(30000));
            Assert.False(Directory.Exists(datos));
        }
    }
}
