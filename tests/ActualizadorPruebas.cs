/*
 * Tests Actualizador.Buscar against a small HTTP server on 127.0.0.1. The server returns whatever
 * the archivos dictionary holds for the requested path and logs each path. The constructor points
 * TACHAN_ACTUALIZACIONES at a free port, and each test fills archivos before calling Servir. The
 * test without a server never calls Servir, so its download fails. Dispose stops the server and
 * clears the variable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tachan.Tests
{
    // "Buscar actualización" contra un servidor de actualizaciones en 127.0.0.1.
    public class ActualizadorPruebas : IDisposable
    {
        readonly HttpListener servidor = new HttpListener();
        readonly List<string> pedidos = new List<string>();
        readonly Dictionary<string, byte[]> archivos = new Dictionary<string, byte[]>();
        /// <summary>
        /// The port is found by binding to port 0 on loopback and then releasing it.
        /// </summary>
        readonly int puerto = PuertoLibre();

        public ActualizadorPruebas()
        {
            Entorno.Preparar();
            Environment.SetEnvironmentVariable("TACHAN_ACTUALIZACIONES", "http://127.0.0.1:" + puerto + "/");
        }

        static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        void Servir()
        {
            servidor.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            servidor.Start();
            new Thread(() =>
            {
                // Stop makes GetContext throw HttpListenerException, which is swallowed; the loop
                // then ends because IsListening is false.
                while (servidor.IsListening)
                    try
                    {
                        HttpListenerContext c = servidor.GetContext();
                        lock (pedidos) pedidos.Add(c.Request.Url.AbsolutePath);
                        byte[] cuerpo = archivos[c.Request.Url.AbsolutePath];
                        c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                        c.Response.Close();
                    }
                    catch (HttpListenerException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (servidor.IsListening) servidor.Stop();
            Environment.SetEnvironmentVariable("TACHAN_ACTUALIZACIONES", null);
        }

        static string Buscar()
        {
            List<string> dichos = new List<string>();
            Actualizador.Buscar(texto => { lock (dichos) dichos.Add(texto); });
            // Waits for the first message, then another 500 ms so that Single would catch a second
            // message.
            Assert.True(Entorno.Esperar(() => { lock (dichos) return dichos.Count > 0; }));
            Thread.Sleep(500);
            lock (dichos) return dichos.Single();
        }

        [Fact]
        public void Una_version_nueva_se_baja_y_se_abre()
        {
            // "1.3" is above the build's version, as the equal-version test implies, so a download
            // follows.
            archivos["/version.txt"] = System.Text.Encoding.ASCII.GetBytes("1.3\n");
            // The test's own build is served as the update, so the started copy is a real Tachán.
            archivos["/Tachan.exe"] = File.ReadAllBytes(Entorno.Exe);
            Servir();
            string datos = Entorno.CarpetaNueva(), antes = Environment.GetEnvironmentVariable("TACHAN_DATOS");
            // The variable is set in this process before Buscar runs, so the started copy inherits
            // it and keeps its data in a fresh folder.
            Environment.SetEnvironmentVariable("TACHAN_DATOS", datos); // para el Tachán que se abre
            try
            {
                Assert.Equal(Textos.T("actualizando"), Buscar());
                // The appearance of puerto.txt in that folder is taken as the sign that the
                // downloaded copy started; the wait allows up to 30 s.
                Assert.True(Entorno.Esperar(() => File.Exists(Path.Combine(datos, "puerto.txt")), 30000));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TACHAN_DATOS", antes);
                // The downloaded copy runs from a Tachan-<guid> temp folder, so any process whose
                // /proc command line contains "/Tachan-" is killed. This relies on Linux's /proc.
                foreach (string proc in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
                    try { if (File.ReadAllText(proc + "/cmdline").Contains("/Tachan-")) Process.GetProcessById(int.Parse(Path.GetFileName(proc))).Kill(); }
                    catch (Exception e) when (e is IOException || e is ArgumentException || e is UnauthorizedAccessException) { }
            }
            // Exactly these two paths are expected, in this order.
            Assert.Equal(new[] { "/version.txt", "/Tachan.exe" }, pedidos);
        }

        [Fact]
        public void La_misma_version_dice_que_es_la_ultima_y_no_baja_nada()
        {
            archivos["/version.txt"] = System.Text.Encoding.ASCII.GetBytes("1.2");
            Servir();
            Assert.Equal(Textos.T("ultima"), Buscar());
            Assert.Equal(new[] { "/version.txt" }, pedidos);
        }

        [Fact]
        public void Sin_servidor_dice_que_no_se_pudo()
        {
            // Servir is never called, so nothing listens on the port, and the resulting
            // WebException becomes "sinred".
            Assert.Equal(Textos.T("sinred"), Buscar());
        }
    }
}
