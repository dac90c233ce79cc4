/*
 * Checks on a background thread whether the update server offers a newer version, and if so
 * downloads it into a new temporary folder and starts it. Progress is reported through the
 * callback as a translated text, and the callback runs on that worker thread, not on the UI
 * thread. Only network, parse and argument errors turn into the "sinred" message; other exception
 * types are not caught here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace Tachan
{
    // Busca si hay un Tachán más nuevo; si lo hay, lo baja y lo abre, y el
    // nuevo se instala y le pide a este que se cierre.
    static class Actualizador
    {
        static string Direccion
        {
            // The variable lets tests point at a local server. The value must end in a slash,
            // because the file names are appended to it directly.
            get { return Environment.GetEnvironmentVariable("TACHAN_ACTUALIZACIONES") ?? "https://pelvaza.com/tachan/"; }
        }

        public static void Buscar(Action<string> avisar)
        {
            new Thread(() =>
            {
                try
                {
                    using (WebClient web = new WebClient())
                    {
                        Version nueva = Version.Parse(web.DownloadString(Direccion + "version.txt").Trim());
                        if (nueva <= Assembly.GetExecutingAssembly().GetName().Version)
                        {
                            avisar(Textos.T("ultima"));
                            return;
                        }
                        avisar(Textos.T("actualizando"));
                        // Each update gets its own GUID-named folder, so the fixed name Tachan.exe
                        // never collides with an earlier download.
                        string exe = Path.Combine(Path.GetTempPath(), "Tachan-" + Guid.NewGuid().ToString("N"), "Tachan.exe");
                        Directory.CreateDirectory(Path.GetDirectoryName(exe));
                        web.DownloadFile(Direccion + "Tachan.exe", exe);
                        // The process handle is disposed at once, and this thread does not wait
                        // for the new copy.
                        using (Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })) { }
                    }
                }
                catch (Exception e) when (e is WebException || e is FormatException || e is ArgumentException)
                {
                    avisar(Textos.T("sinred"));
                }
            }) { IsBackground = true }.Start();
        }
    }
}
