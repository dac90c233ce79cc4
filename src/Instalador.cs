/*
 * Installs the running executable for the current user, with no administrator rights, and removes
 * it again. HaceFalta reports whether the app runs from outside the install folder. EsOtraVersion
 * compares the bytes of the two files. Mudarse copies the file, registers the copy and starts it.
 * It returns true so the caller can quit and leave the copy running. Desinstalar stops other
 * instances, deletes the shortcut, the uninstall entry and the data folder, and then has cmd
 * delete the install folder after a short delay.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Tachan
{
    static class Instalador
    {
        // Se instala en el perfil, sin administrador.
        static string Carpeta { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tachan"); } }
        /// <summary>
        /// The file name is fixed, whatever the running file is called.
        /// </summary>
        static string Destino { get { return Path.Combine(Carpeta, "Tachan.exe"); } }
        static string Acceso { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Tachán.lnk"); } }
        /// <summary>
        /// Under HKEY_CURRENT_USER, so writing it needs no administrator rights.
        /// </summary>
        const string ClaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Tachan";

        public static bool HaceFalta
        {
            // Always false in test mode. Paths are compared in full and ignoring case, as Windows
            // does.
            get { return !Datos.EsPrueba && !string.Equals(Path.GetFullPath(System.Windows.Forms.Application.ExecutablePath), Destino, StringComparison.OrdinalIgnoreCase); }
        }
        // Solo se reinstala si el Tachán que está corriendo es otra versión que
        // la instalada. Si la instalada no se puede leer, es que está en uso.
        public static bool EsOtraVersion
        {
            get
            {
                if (!File.Exists(Destino)) return true;
                // Both files are read whole, so any differing byte or length counts as another
                // version.
                try { return !File.ReadAllBytes(System.Windows.Forms.Application.ExecutablePath).SequenceEqual(File.ReadAllBytes(Destino)); }
                catch (IOException) { return false; }
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool DeleteFile(string ruta);

        // true si quedó instalado y hay que volver a abrirse desde la carpeta.
        public static bool Mudarse()
        {
            try
            {
                Directory.CreateDirectory(Carpeta);
                File.Copy(System.Windows.Forms.Application.ExecutablePath, Destino, true);
                // Removes the alternate data stream that marks a downloaded file. Its return value
                // is ignored, so a file without the stream is fine.
                DeleteFile(Destino + ":Zone.Identifier"); // el "bajado de internet"
                Registrar();
                // Registered before launch, so the shortcut and entry exist when the copy starts.
                // The process handle is dropped at once and the copy runs on its own.
                using (Process.Start(new ProcessStartInfo(Destino) { UseShellExecute = false })) { }
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is Win32Exception)
            {
                // Only these three exception types are caught; any other type goes up to the
                // caller.
                return false; // sin privilegios o con el .exe en uso: que corra desde donde está
            }
        }

        static void Registrar()
        {
            CrearAcceso();
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ClaveDesinstalar))
            {
                k.SetValue("DisplayName", "Tachán");
                k.SetValue("Publisher", "Pelvaza");
                k.SetValue("DisplayIcon", Destino);
                k.SetValue("InstallLocation", Carpeta);
                k.SetValue("UninstallString", "\"" + Destino + "\" --desinstalar");
                // Size in kilobytes, rounded down: a 3,500,000-byte file gives 3417.
                k.SetValue("EstimatedSize", (int)(new FileInfo(Destino).Length / 1024), RegistryValueKind.DWord);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            if (Inicio.Activo)
                Inicio.Poner(true, Destino); // que el inicio con Windows apunte a la copia instalada
        }

        static void CrearAcceso()
        {
            // The shortcut is built through late-bound COM calls by reflection, so no interop
            // assembly is needed.
            Type tipo = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(tipo);
            try
            {
                object atajo = tipo.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Acceso });
                Type t = atajo.GetType();
                t.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, atajo, new object[] { Destino });
                t.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, atajo, null);
                Marshal.ReleaseComObject(atajo);
            }
            finally { Marshal.ReleaseComObject(shell); }
        }

        public static void Desinstalar()
        {
            // Matched by process name, skipping this process. Each one gets up to 3 seconds to
            // exit, and errors from processes that already exited are ignored.
            foreach (Process p in Process.GetProcessesByName("Tachan").Where(x => x.Id != Process.GetCurrentProcess().Id))
                try { p.Kill(); p.WaitForExit(3000); }
                catch (Exception e) when (e is InvalidOperationException || e is Win32Exception) { }
            Inicio.Poner(false);
            if (File.Exists(Acceso)) File.Delete(Acceso);
            Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, false);
            // This removes settings, devices and the certificate. Outside test mode, received
            // files are not under this folder and stay.
            if (Directory.Exists(Datos.Carpeta)) Directory.Delete(Datos.Carpeta, true);
            // Atrás de unos segundos para que el proceso termine de soltar el .exe.
            ProcessStartInfo si = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"%TACHAN_CARPETA%\"");
            si.EnvironmentVariables["TACHAN_CARPETA"] = Carpeta;
            // cmd expands %TACHAN_CARPETA% from this child's own environment, and ping -n 3 waits
            // about two seconds first. EnvironmentVariables only applies when UseShellExecute is
            // false.
            si.CreateNoWindow = true; si.UseShellExecute = false;
            using (Process.Start(si)) { }
        }
    }
}
