/*
 * Keeps the state that survives between runs in one data folder: two settings flags, the list of
 * linked devices and the TLS certificate. Cargar fills the static fields from two text files, and
 * GuardarAjustes and GuardarDispositivos write them back in the same formats. Identidad loads the
 * certificate, or creates and stores it on the first call. Huella, Hex and HashToken turn a
 * certificate or a token into SHA-256 values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Tachan
{
    static class Datos
    {
        // Si está definida, los datos viven acá. Es para los tests.
        public static readonly bool EsPrueba = Environment.GetEnvironmentVariable("TACHAN_DATOS") != null;

        /// <summary>
        /// The same variable that sets EsPrueba; without it the folder is a subfolder of the
        /// roaming application-data folder.
        /// </summary>
        public static readonly string Carpeta = Environment.GetEnvironmentVariable("TACHAN_DATOS")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tachan");

        static string RutaAjustes { get { return Path.Combine(Carpeta, "ajustes.txt"); } }
        static string RutaDispositivos { get { return Path.Combine(Carpeta, "dispositivos.txt"); } }
        static string RutaCertificado { get { return Path.Combine(Carpeta, "identidad.bin"); } }
        /// <summary>
        /// Defaults used when no settings file exists. Cargar only changes them on the exact lines
        /// "pegar=1" and "sonido=0", and ignores any other line.
        /// </summary>
        public static bool PegarSolo;
        public static bool Sonido = true;
        public static List<Dispositivo> Dispositivos = new List<Dispositivo>();
        /// <summary>
        /// GuardarDispositivos holds this lock while it walks the list and writes the file.
        /// </summary>
        public static readonly object Cerrojo = new object();

        public static void Cargar()
        {
            // Created first, because GuardarAjustes, GuardarDispositivos and Identidad write into
            // this folder without creating it.
            Directory.CreateDirectory(Carpeta);
            if (File.Exists(RutaAjustes))
                foreach (string l in File.ReadAllLines(RutaAjustes))
                {
                    if (l == "pegar=1") PegarSolo = true;
                    if (l == "sonido=0") Sonido = false;
                }
            // The list is replaced as a whole. Each line is split on tabs, and only lines with
            // exactly three fields are kept: "a1\tPhone\t9f" gives Id a1, Nombre Phone,
            // HuellaToken 9f. A name holding a tab would make four fields and be dropped, so
            // GuardarDispositivos turns tabs in names into spaces.
            if (File.Exists(RutaDispositivos))
                Dispositivos = File.ReadAllLines(RutaDispositivos)
                    .Select(l => l.Split('\t')).Where(p => p.Length == 3)
                    .Select(p => new Dispositivo { Id = p[0], Nombre = p[1], HuellaToken = p[2] }).ToList();
        }
        public static void GuardarAjustes()
        {
            File.WriteAllLines(RutaAjustes, new string[] {
                "pegar=" + (PegarSolo ? 1 : 0),
                "sonido=" + (Sonido ? 1 : 0),
            });
        }
        public static void GuardarDispositivos()
        {
            lock (Cerrojo)
                File.WriteAllLines(RutaDispositivos,
                    Dispositivos.Select(d => d.Id + "\t" + d.Nombre.Replace('\t', ' ') + "\t" + d.HuellaToken));
        }

        // La carpeta Tachan dentro de Descargas. En las pruebas se queda donde
        // están los datos.
        public static string Recibidos
        {
            get
            {
                if (EsPrueba)
                    return Path.Combine(Carpeta, "recibidos");
                string carpeta;
                // The return code is ignored. If no path comes back, the user profile folder is
                // used as the base. The folder is not created here.
                SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out carpeta);
                return Path.Combine(carpeta ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Tachan");
            }
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out string ruta);

        // El certificado con el que este equipo habla por TLS. Se guarda cifrado
        // con DPAPI del usuario; si todavía no existe, se hace uno nuevo.
        public static X509Certificate2 Identidad()
        {
            if (File.Exists(RutaCertificado))
            {
                byte[] datos = ProtectedData.Unprotect(File.ReadAllBytes(RutaCertificado), null,
                    DataProtectionScope.CurrentUser);
                return new X509Certificate2(datos, "", X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest pedido = new CertificateRequest("CN=Tachan", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Validity starts a day back, so a clock that is slightly behind still accepts the
                // certificate, and it lasts 30 years.
                using (X509Certificate2 cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30)))
                {
                    // Exported as PFX with an empty password, the same one used to load it back,
                    // so the private key is included.
                    byte[] datos = cert.Export(X509ContentType.Pfx, "");
                    File.WriteAllBytes(RutaCertificado, ProtectedData.Protect(datos, null, DataProtectionScope.CurrentUser));
                    return new X509Certificate2(datos, "", X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                }
            }
        }

        public static byte[] Huella(X509Certificate2 certificado)
        {
            // A 32-byte digest of the DER encoding. CodigoVinculo.Armar copies only the first 10
            // bytes of a fingerprint.
            using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(certificado.RawData);
        }
        public static string Hex(byte[] datos)
        {
            // Two lowercase digits per byte: {0x0A, 0xFF} gives "0aff".
            return string.Concat(datos.Select(b => b.ToString("x2")));
        }
        public static string HashToken(string token)
        {
            // The token is hashed as UTF-8, so the result is always 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(token)));
        }
    }
}
