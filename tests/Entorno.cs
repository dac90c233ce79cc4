using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tachan.Tests
{
    // Lo que comparten las pruebas: los datos aparte (TACHAN_DATOS), los
    // stand-ins de stubs/ en el PATH, un explorer.exe que anota lo que se le
    // pide abrir, y cómo correr Tachán, la bandeja y el celular.
    static class Entorno
    {
        public static readonly string Raiz = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        public static readonly string Temporal = Path.Combine(Path.GetTempPath(), "tachan-pruebas-" + Guid.NewGuid().ToString("N"));
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tachan.exe");
        static readonly string Abiertos = Path.Combine(Temporal, "explorer.log");

        static Entorno()
        {
            string bin = Path.Combine(Temporal, "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" >> '" + Abiertos + "'\n");
            Process.Start("chmod", "+x " + bin + "/explorer.exe").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Path.Combine(Raiz, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_REGLAS", Path.Combine(Temporal, "reglas"));
            Environment.SetEnvironmentVariable("TACHAN_DATOS", Path.Combine(Temporal, "datos"));
        }

        // Cada clase de pruebas lo llama antes de tocar Datos. Mono inicia
        // Datos al compilar el primer método que lo nombra: ese método no puede
        // ser uno de Entorno, que pone TACHAN_DATOS.
        public static void Preparar()
        {
            Limpiar();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Limpiar()
        {
            Assert.True(Datos.EsPrueba);
            Datos.Cargar();
            lock (Datos.Cerrojo) Datos.Dispositivos.Clear();
            Datos.GuardarDispositivos();
            if (Directory.Exists(Datos.Recibidos)) Directory.Delete(Datos.Recibidos, true);
            File.Delete(Abiertos);
        }

        public static string[] Abierto()
        {
            return File.Exists(Abiertos) ? File.ReadAllLines(Abiertos) : new string[0];
        }

        public static string CarpetaNueva()
        {
            string carpeta = Path.Combine(Temporal, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        // Tachan.exe en su propio proceso, con sus datos en la carpeta dada.
        public static Process Tachan(string datos, string argumentos = "")
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + argumentos) { UseShellExecute = false };
            psi.EnvironmentVariables["TACHAN_DATOS"] = datos;
            return Process.Start(psi);
        }

        // El celular de stubs/, contra 127.0.0.1; devuelve su código de salida.
        public static int Celular(string estado, params string[] argumentos)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Raiz, "stubs", "celular.py") + "\" --host 127.0.0.1 --estado \"" + estado + "\" "
                + string.Join(" ", argumentos.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // El celular se vincula con el enlace que muestra la ventana de la bandeja.
        public static void VincularConLaVentana(Bandeja bandeja, string estado)
        {
            bandeja.AbrirVinculo();
            Assert.Equal(0, Celular(estado, "vincular", File.ReadAllText(Path.Combine(Datos.Carpeta, "enlace.txt")), "Moto"));
        }

        // Lo que pegaría otro programa: el texto del portapapeles, con xclip.
        public static string Pegado()
        {
            ProcessStartInfo psi = new ProcessStartInfo("xclip", "-o -selection clipboard") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                System.Threading.Tasks.Task<string> leido = p.StandardOutput.ReadToEndAsync();
                Assert.True(Esperar(() => p.HasExited));
                return leido.Result;
            }
        }

        // Espera, atendiendo la ventana, a que se cumpla la condición.
        public static bool Esperar(Func<bool> listo, int ms = 15000)
        {
            for (Stopwatch reloj = Stopwatch.StartNew(); reloj.ElapsedMilliseconds < ms; Thread.Sleep(50))
            {
                Application.DoEvents();
                if (listo()) return true;
            }
            return false;
        }

        // Mono atiende las ventanas en un solo hilo: todas las pruebas con
        // ventanas corren en este, que queda abierto.
        static Control ventanas;

        public static void EnLaVentana(Action prueba)
        {
            lock (Temporal)
                if (ventanas == null)
                    using (ManualResetEvent listo = new ManualResetEvent(false))
                    {
                        Thread hilo = new Thread(() =>
                        {
                            ventanas = new Control();
                            ventanas.CreateControl();
                            listo.Set();
                            Application.Run();
                        }) { IsBackground = true };
                        hilo.SetApartmentState(ApartmentState.STA);
                        hilo.Start();
                        listo.WaitOne();
                    }
            Exception error = null;
            ventanas.Invoke(new Action(() =>
            {
                try { prueba(); }
                catch (Exception ex) { error = ex; }
            }));
            if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        // La bandeja como la arranca Programa; después de la prueba se sale por el menú.
        public static void ConBandeja(Action<Bandeja> prueba)
        {
            EnLaVentana(() =>
            {
                Bandeja bandeja = new Bandeja(new EventWaitHandle(false, EventResetMode.AutoReset), true);
                try { prueba(bandeja); }
                finally
                {
                    Item(bandeja, "salir").PerformClick();
                    foreach (Form abierta in Application.OpenForms.Cast<Form>().ToList()) abierta.Dispose(); // como al terminar el proceso
                }
            });
        }

        public static ContextMenuStrip Menu(Bandeja bandeja)
        {
            NotifyIcon icono = (NotifyIcon)typeof(Bandeja).GetField("icono", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(bandeja);
            return icono.ContextMenuStrip;
        }

        public static ToolStripItem Item(Bandeja bandeja, string clave)
        {
            return Menu(bandeja).Items.Cast<ToolStripItem>().First(i => i.Text == Textos.T(clave));
        }
    }
}
