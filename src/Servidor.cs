/*
 * Defines the paired-phone record, the received-item record, and the TLS server that phones talk
 * to. Arrancar binds a listener, trying a fixed port first, and serves each accepted connection on
 * its own background thread. That thread reads tab-separated lines and answers each one.
 * AbrirVinculo opens a pairing secret that one vincular request uses up. File and text requests
 * are accepted only when the id and the token hash match an entry in Datos.Dispositivos. Results
 * go out through the events, which are raised on the connection threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Tachan
{
    // Un celu vinculado. Del token solo se guarda el hash.
    class Dispositivo
    {
        /// <summary>
        /// HuellaToken holds Datos.HashToken of the token, and Buscar compares it with the hash of
        /// each token that arrives.
        /// </summary>
        public string Id, Nombre, HuellaToken;
    }

    // Lo que llegó de un celu: un archivo ya guardado o un texto.
    class Recibido
    {
        /// <summary>
        /// Servidor sets exactly one of these: Ruta for a saved file, or Texto for a text.
        /// </summary>
        public string Ruta, Texto;
    }

    // Lo que escucha a los celus en la red. Cada conexión va por TLS con el
    // certificado de este equipo, y lleva uno o más pedidos; cada pedido es una
    // línea en UTF-8 con los campos separados por tabuladores:
    //   vincular <secreto en hex> <nombre>          -> ok <id> <token> | no
    //   archivo <id> <token> <nombre> <largo>       y atrás los bytes -> ok | no
    //   texto <id> <token> <largo>                  y atrás los bytes -> ok | no
    class Servidor
    {
        /// <summary>
        /// If this port is taken, Arrancar falls back to a port chosen by the system, so Puerto is
        /// only meaningful after Arrancar.
        /// </summary>
        const int PuertoPropio = 47320;

        readonly X509Certificate2 certificado;
        TcpListener escucha;
        byte[] secreto; // null cuando no se está vinculando

        /// <summary>
        /// These events are raised on connection threads, not on the UI thread.
        /// </summary>
        public event Action<Recibido> Llegada;
        public event Action<Dispositivo> Vinculado;
        public event Action SecretoAgotado;

        public int Puerto { get; private set; }

        public Servidor(X509Certificate2 certificado)
        {
            this.certificado = certificado;
        }

        public void Arrancar()
        {
            try { escucha = new TcpListener(IPAddress.Any, PuertoPropio); escucha.Start(); }
            catch (SocketException) { escucha = new TcpListener(IPAddress.Any, 0); escucha.Start(); } // ocupado: otro cualquiera
            // The port is read from the bound endpoint, so the real number is known even when port
            // 0 was used.
            Puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient cliente = escucha.AcceptTcpClient();
                        // Each loop iteration declares a fresh cliente, so every thread captures
                        // its own connection. The threads are background threads and do not keep
                        // the process alive.
                        new Thread(() => Atender(cliente)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { } // apagado
            }) { IsBackground = true }.Start();
        }

        public void Apagar()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, and the accept thread
            // ends through its catch.
            escucha?.Stop();
        }

        public string AbrirVinculo()
        {
            // Each call creates six new random bytes, replacing any secret that was still open.
            byte[] nuevo = Azar(6);
            lock (this) secreto = nuevo;
            // The link packs this machine's IPv4 address, the actual port, the secret, and the
            // first 10 bytes of the certificate fingerprint.
            return CodigoVinculo.Armar(MiIp(), Puerto, nuevo, Datos.Huella(certificado).Take(10).ToArray());
        }

        public void CerrarVinculo()
        {
            lock (this) secreto = null;
        }

        static byte[] Azar(int largo)
        {
            byte[] bytes = new byte[largo];
            using (RandomNumberGenerator azar = RandomNumberGenerator.Create()) azar.GetBytes(bytes);
            return bytes;
        }

        // La dirección IPv4 de este equipo en su red; sin red, la local.
        static byte[] MiIp()
        {
            IPAddress ip = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(u => u.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return (ip ?? IPAddress.Loopback).GetAddressBytes();
        }

        void Atender(TcpClient cliente)
        {
            try
            {
                using (cliente)
                using (SslStream tls = new SslStream(cliente.GetStream()))
                {
                    // The server requires TLS 1.2 only, asks for no client certificate and checks
                    // no revocation. A failed handshake throws AuthenticationException, which
                    // drops the connection.
                    tls.AuthenticateAsServer(certificado, false, SslProtocols.Tls12, false);
                    string linea;
                    // Several requests can share one connection. A close between lines ends the
                    // loop quietly.
                    while ((linea = LeerLinea(tls)) != null)
                    {
                        // Each request gets one reply line. If a length field does not parse,
                        // FormatException ends the connection with no reply.
                        string respuesta = Pedido(linea.Split('\t'), tls);
                        byte[] salida = Encoding.UTF8.GetBytes(respuesta + "\n");
                        tls.Write(salida, 0, salida.Length);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is AuthenticationException || e is FormatException || e is ObjectDisposedException) { }
        }

        string Pedido(string[] p, Stream tls)
        {
            // A request is matched on both the verb and the exact field count; any other line gets
            // "no".
            if (p[0] == "vincular" && p.Length == 3) return Vincular(p[1], p[2]);
            if (p[0] == "archivo" && p.Length == 5)
            {
                // The payload is read before the credentials are checked, so a rejected request
                // still leaves the stream at the start of the next line.
                byte[] bytes = LeerBytes(tls, int.Parse(p[4]));
                if (Buscar(p[1], p[2]) == null) return "no";
                // Llegada fires only after the file is on disk, and it carries the final path,
                // which may have been renamed.
                Llegada?.Invoke(new Recibido { Ruta = Guardar(p[3], bytes) });
                return "ok";
            }
            if (p[0] == "texto" && p.Length == 4)
            {
                string texto = Encoding.UTF8.GetString(LeerBytes(tls, int.Parse(p[3])));
                if (Buscar(p[1], p[2]) == null) return "no";
                Llegada?.Invoke(new Recibido { Texto = texto });
                return "ok";
            }
            return "no";
        }

        // El secreto sirve para un solo intento, bien o mal.
        string Vincular(string secretoHex, string nombre)
        {
            bool bien;
            // The check and the clearing happen under one lock, so two attempts at the same moment
            // cannot both match one secret.
            lock (this)
            {
                if (secreto == null) return "no";
                // The comparison is exact and case-sensitive, so the hex must match what Datos.Hex
                // produces.
                bien = Datos.Hex(secreto) == secretoHex;
                secreto = null;
            }
            // This is raised whether or not the secret matched, but not when no secret was open.
            SecretoAgotado?.Invoke();
            if (!bien) return "no";

            // The 16-byte token is sent to the phone once, in hex. Only its hash is kept, so the
            // token cannot be read back from Datos.
            string token = Datos.Hex(Azar(16));
            Dispositivo d = new Dispositivo { Id = Guid.NewGuid().ToString("N"), Nombre = nombre, HuellaToken = Datos.HashToken(token) };
            // The list changes under Datos.Cerrojo, the same lock Buscar reads under; saving runs
            // after the lock is released.
            lock (Datos.Cerrojo) Datos.Dispositivos.Add(d);
            Datos.GuardarDispositivos();
            Vinculado?.Invoke(d);
            return "ok\t" + d.Id + "\t" + token;
        }

        static Dispositivo Buscar(string id, string token)
        {
            string huella = Datos.HashToken(token);
            // Both the id and the token hash must match. An unknown id or a wrong token gives
            // null.
            lock (Datos.Cerrojo) return Datos.Dispositivos.FirstOrDefault(d => d.Id == id && d.HuellaToken == huella);
        }

        // Sin carpetas en el nombre, y sin pisar lo que ya está: "foto (2).jpg".
        static string Guardar(string nombre, byte[] bytes)
        {
            Directory.CreateDirectory(Datos.Recibidos);
            // Backslashes become slashes first, so GetFileName also strips Windows-style folders:
            // "a\\b\\foto.jpg" gives "foto.jpg".
            nombre = Path.GetFileName(nombre.Replace('\\', '/'));
            // A name that was only folders, such as "fotos/", ends up empty here.
            if (nombre == "") nombre = "archivo";
            for (int n = 1; ; n++)
            {
                // With n=1 the name stays as it is; n=2 gives "foto (2).jpg", n=3 gives "foto
                // (3).jpg", and so on.
                string ruta = Path.Combine(Datos.Recibidos, n == 1 ? nombre
                    : Path.GetFileNameWithoutExtension(nombre) + " (" + n + ")" + Path.GetExtension(nombre));
                try
                {
                    // CreateNew fails when the file already exists, so checking and creating are
                    // one step. Two uploads with the same name cannot overwrite each other.
                    using (FileStream fs = new FileStream(ruta, FileMode.CreateNew)) fs.Write(bytes, 0, bytes.Length);
                    return ruta;
                }
                catch (IOException) when (File.Exists(ruta)) { }
            }
        }

        static string LeerLinea(Stream s)
        {
            MemoryStream linea = new MemoryStream();
            int b;
            // Reads one byte at a time so nothing past the newline is consumed. The payload after
            // the line stays in the stream for LeerBytes.
            while ((b = s.ReadByte()) != '\n')
            {
                // End of stream before any byte counts as a clean close and returns null. End of
                // stream partway through a line throws.
                if (b < 0 && linea.Length == 0) return null;
                if (b < 0) throw new IOException("cortado");
                linea.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(linea.ToArray());
        }

        static byte[] LeerBytes(Stream s, int largo)
        {
            byte[] bytes = new byte[largo];
            // Read can return fewer bytes than asked, so the loop runs until largo bytes are in. A
            // return of 0 means the peer closed early.
            for (int leidos = 0, n; leidos < largo; leidos += n)
                if ((n = s.Read(bytes, leidos, largo - leidos)) == 0) throw new IOException("cortado");
            return bytes;
        }
    }
}
