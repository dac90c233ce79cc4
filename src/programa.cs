/*
 * Runs a single tray-resident instance that receives images from phones and puts them on the
 * clipboard. Main handles the --firewall and --desinstalar helper modes first, then uses a named
 * mutex and named events built by NombreUnico. A second launch either signals the running copy to
 * show the link window, or asks it to close so this copy can take over. Bandeja owns the server,
 * the tray menu and the batching of arrivals, and marshals server events onto the UI thread
 * through a hidden control. VentanaVinculo shows a pairing QR code that is refreshed on a timer,
 * and Prueba writes its files only on test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Tachan {

	// Tachán. Recibe imágenes de los celulares y las deja en el portapapeles.

	static class Programa {

		/// <summary>
		/// Upper bound for waiting on the running instance to release the mutex after it has been
		/// told to close. If the wait runs out, this launch only signals it to open the link
		/// window.
		/// </summary>
		const int EsperaCierreMs = 8000;

		[STAThread]
		static void Main(string[] argumentos) {
			// These modes return before any mutex exists, so they can run while the tray instance
			// is alive.
			if (argumentos.Contains("--firewall")) {
				Firewall.Agregar();
				return;
			}

			if (argumentos.Contains("--desinstalar")) {
				Instalador.Desinstalar();
				return;
			}

			var hayQueMudarse = false;

			// Because initiallyOwned is true, primero is true only for the process that created
			// the mutex and now owns it.
			using (var unico = new Mutex(true, NombreUnico("instancia"), out var primero))
			using (var senal = new EventWaitHandle(false, EventResetMode.AutoReset, NombreUnico("abrir"))) {
				// A launch that cannot take over sets the shared auto-reset event. A listener
				// thread in the running Bandeja turns that into opening the link window.
				if (!primero && !PedirQueCierre(unico)) {
					senal.Set();
					return;
				}

				// The move happens only after both using blocks have disposed their handles, so
				// the names are released before Mudarse runs.
				hayQueMudarse = Instalador.HaceFalta;

				if (!hayQueMudarse) Correr(senal, argumentos);
			}

			// If the move fails, this process runs where it is, creating the mutex and event again
			// under the same names.
			if (hayQueMudarse && !Instalador.Mudarse()) {
				using (new Mutex(true, NombreUnico("instancia")))
				using (var senal = new EventWaitHandle(false, EventResetMode.AutoReset, NombreUnico("abrir"))) {
					Correr(senal, argumentos);
				}
			}
		}

		/// <summary>Devuelve true si ya está libre el puesto para esta instancia.</summary>
		static bool PedirQueCierre(Mutex unico) {
			// Returning false here makes Main treat the slot as taken.
			if (!Instalador.HaceFalta || !Instalador.EsOtraVersion) return false;

			// The running Bandeja has a thread waiting on this named event, and it calls Salir
			// when the event is set.
			using (var cierre = new EventWaitHandle(false, EventResetMode.AutoReset, NombreUnico("cerrar")))
				cierre.Set();

			try {
				// This process does not own the mutex, so the wait blocks until the other Main
				// disposes it or the timeout returns false.
				return unico.WaitOne(EsperaCierreMs);
			}
			catch (AbandonedMutexException) {
				// An abandoned mutex is still acquired by this wait, so the slot counts as free.
				return true;
			}
		}

		/// <summary>
		/// Datos.Cargar must run before Bandeja is built, because its constructor reads identity,
		/// devices and settings. Application.Run blocks until Salir calls ExitThread.
		/// </summary>
		static void Correr(EventWaitHandle senal, string[] argumentos) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Datos.Cargar();
			Application.Run(new Bandeja(senal, argumentos.Contains("--oculto")));
		}

		public static string NombreUnico(string que) {
			// Una carpeta distinta para hacer pruebas aparte de lo que hay instalado.
			var firma = Datos.Carpeta.ToLowerInvariant().GetHashCode();
			// Example: NombreUnico("abrir") on a non-test run yields Local\Tachan_abrir_real. The
			// Local\ prefix scopes the name to the current session.
			return @"Local\Tachan_" + que + "_" + (Datos.EsPrueba ? firma.ToString() : "real");
		}
	}

	static class Firewall {

		const string Regla = "Tachan";

		/// <summary>
		/// Standard output is read to the end before WaitForExit, so a full pipe cannot stall
		/// netsh. The result is netsh's exit code.
		/// </summary>
		static int Netsh(string argumentos) {
			var psi = new ProcessStartInfo("netsh.exe", argumentos) {
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			using (var p = Process.Start(psi)) {
				p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		public static bool Permitido() {
			// An exit code of 0 from "show rule" is read as meaning a rule with this name exists.
			return Netsh("advfirewall firewall show rule name=\"" + Regla + "\"") == 0;
		}

		public static void Agregar() {
			// Deleting first leaves a single rule pointing at the current executable path. The
			// delete's exit code is ignored, so a missing rule is harmless.
			Netsh("advfirewall firewall delete rule name=\"" + Regla + "\"");
			Netsh("advfirewall firewall add rule name=\"" + Regla + "\" dir=in action=allow enable=yes profile=any remoteip=localsubnet program=\"" + Application.ExecutablePath + "\"");
		}

		public static void PedirPermiso() {
			// A Win32Exception, raised when the elevation prompt is declined, is swallowed.
			// Callers re-check with Permitido afterwards.
			try {
				var psi = new ProcessStartInfo(Application.ExecutablePath, "--firewall") {
					Verb = "runas",
					UseShellExecute = true
				};
				// Relaunches this executable elevated with --firewall, which Main handles and then
				// exits. It waits for the elevated copy so the caller's check sees the rule.
				using (var p = Process.Start(psi)) p?.WaitForExit();
			}
			catch (System.ComponentModel.Win32Exception) { }
		}
	}

	static class Inicio {

		const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Run";

		/// <summary>
		/// True when the HKCU Run key holds a Tachan value, whatever path that value contains.
		/// </summary>
		public static bool Activo {
			get {
				using (var k = Registry.CurrentUser.OpenSubKey(Clave))
					return k?.GetValue("Tachan") != null;
			}
		}

		public static void Poner(bool activo) => Poner(activo, Application.ExecutablePath);

		public static void Poner(bool activo, string ruta) {
			// Test runs never touch the Run key.
			if (Datos.EsPrueba) return;

			using (var k = Registry.CurrentUser.CreateSubKey(Clave)) {
				// The path is quoted to allow spaces, and --oculto stops an autostart launch from
				// opening the link window by itself. DeleteValue is called with false, so removing
				// an absent value does not throw.
				if (activo) k.SetValue("Tachan", "\"" + ruta + "\" --oculto");
				else k.DeleteValue("Tachan", false);
			}
		}
	}

	static class Sonido {

		/// <summary>
		/// The chime is synthesized once, on first use of the class, and kept in memory for every
		/// later Play.
		/// </summary>
		static readonly System.Media.SoundPlayer Reproductor = new System.Media.SoundPlayer(Sintetizar());

		public static void Sonar() {
			if (Datos.Sonido) Reproductor.Play();
		}

		/// <summary>
		/// Writes a fresh synthesis instead of the player's stream, so the shared stream's position
		/// is left alone.
		/// </summary>
		public static void Guardar(string ruta) {
			File.WriteAllBytes(ruta, Sintetizar().ToArray());
		}

		/// <summary>
		/// Returns one sample of a decaying tone that is active from inicio for duracion seconds,
		/// and 0 outside that span. It ramps in over 12 ms and out over the last 60 ms, and adds a
		/// 0.08 octave overtone. Dividing by 1.08 keeps the peak at most 1 before the envelope and
		/// the exp(-t·caida) decay are applied.
		/// </summary>
		static double Nota(double segundos, double inicio, double duracion, double tono, double caida) {
			var t = segundos - inicio;
			if (t < 0 || t >= duracion) return 0;
			var ataque = Math.Min(1, t / 0.012);
			var aire = Math.Min(1, (duracion - t) / 0.06);
			return (Math.Sin(2 * Math.PI * tono * t) + 0.08 * Math.Sin(4 * Math.PI * tono * t)) /
				1.08 * ataque * aire * Math.Exp(-t * caida);
		}

		/// <summary>
		/// Builds a 44.1 kHz, mono, 16-bit PCM WAV in memory. 19845 samples last 0.45 s, which is
		/// exactly where the later notes end (0.1 + 0.35).
		/// </summary>
		static MemoryStream Sintetizar() {
			const int muestras = 19845;

			var wav = new MemoryStream();
			var escritor = new BinaryWriter(wav);
			escritor.Write(Encoding.ASCII.GetBytes("RIFF"));
			// The RIFF size is 36 header bytes plus the data bytes, at 2 bytes per sample.
			escritor.Write(36 + muestras * 2);
			escritor.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			escritor.Write(16);
			escritor.Write((short)1);
			escritor.Write((short)1);
			escritor.Write(44100);
			// The byte rate is 44100 × 2, and the block align that follows is 2 bytes per mono
			// 16-bit frame.
			escritor.Write(88200);
			escritor.Write((short)2);
			escritor.Write((short)16);
			escritor.Write(Encoding.ASCII.GetBytes("data"));
			escritor.Write(muestras * 2);
			for (int i = 0; i < muestras; i++) {
				var segundos = i / 44100.0;
				// A 392 Hz note plays for 0.09 s. From 0.1 s, notes at 523.25 Hz and 659.25 Hz
				// overlap, with the second at half amplitude.
				var senal = Nota(segundos, 0, 0.09, 392, 14) +
					Nota(segundos, 0.1, 0.35, 523.25, 8) + 0.5 * Nota(segundos, 0.1, 0.35, 659.25, 10);
				// The summed peak is at most 2.5, so scaling by 5200 keeps samples within ±13000,
				// well inside the short range.
				escritor.Write((short)(senal * 5200));
			}
			// Rewound so SoundPlayer reads the WAV from its first byte.
			wav.Position = 0;
			return wav;
		}
	}

	class Bandeja : ApplicationContext {

		/// <summary>
		/// Images arriving less than this apart are delivered together as one batch.
		/// </summary>
		const int EsperaTandaMs = 700;

		readonly NotifyIcon icono = new NotifyIcon();
		/// <summary>
		/// A hidden control whose handle gives BeginInvoke a UI-thread target for events raised on
		/// other threads.
		/// </summary>
		readonly Control hilo = new Control();
		readonly Aviso aviso = new Aviso();
		readonly Servidor servidor;
		readonly System.Windows.Forms.Timer espera = new System.Windows.Forms.Timer { Interval = EsperaTandaMs };
		readonly List<Recibido> tanda = new List<Recibido>();
		readonly ToolStripMenuItem menuCelus;
		VentanaVinculo ventana;

		public Bandeja(EventWaitHandle senal, bool oculto) {
			// The handle is forced into existence before the server starts, so BeginInvoke from
			// the very first event has a window to post to.
			hilo.CreateControl();
			_ = hilo.Handle;

			servidor = new Servidor(Datos.Identidad());
			servidor.Llegada += r => hilo.BeginInvoke(new Action(() => AlLlegar(r)));
			servidor.Vinculado += d => hilo.BeginInvoke(new Action(() => AlVincular(d)));
			servidor.SecretoAgotado += () => hilo.BeginInvoke(new Action(() => ventana?.Refrescar()));
			servidor.Arrancar();

			espera.Tick += (s, e) => Entregar();

			var menu = new ContextMenuStrip {
				Renderer = new RendererOscuro()
			};
			menu.Items.Add(Textos.T("vincular"), null, (s, e) => AbrirVinculo());
			menuCelus = new ToolStripMenuItem(Textos.T("vinculados"));
			menu.Items.Add(menuCelus);
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add(Textos.T("carpeta"), null, (s, e) => AbrirCarpeta());
			menu.Items.Add(new ToolStripSeparator());
			// Each toggle saves the settings immediately.
			menu.Items.Add(Casilla("pegar", () => Datos.PegarSolo, v => {
				Datos.PegarSolo = v;
				Datos.GuardarAjustes();
			}));
			menu.Items.Add(Casilla("sonido", () => Datos.Sonido, v => {
				Datos.Sonido = v;
				Datos.GuardarAjustes();
			}));
			menu.Items.Add(Casilla("inicio", () => Inicio.Activo, Inicio.Poner));
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add(Textos.T("salir"), null, (s, e) => Salir());
			menu.Items.Add(new ToolStripSeparator());
			menu.Items.Add(Textos.T("buscar"), null, (s, e) => BuscarActualizacion());
			menu.Items.Add(new ToolStripMenuItem("Tachán 1.2 · " + Textos.T("firma")) {
				Enabled = false
			});

			// The device submenu is rebuilt on every opening, so it reflects new pairings and
			// removals.
			menu.Opening += (s, e) => ArmarCelus();

			icono.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			icono.Text = "Tachán 1.2";
			icono.ContextMenuStrip = menu;
			icono.Visible = true;
			icono.MouseUp += (s, e) => {
				if (e.Button == MouseButtons.Left) AbrirVinculoOCarpeta();
			};

			// Auto-reset means each Set from a second launch opens or focuses the link window
			// exactly once.
			new Thread(() => {
				while (senal.WaitOne())
					hilo.BeginInvoke(new Action(AbrirVinculo));
			}) { IsBackground = true }.Start();

			new Thread(() => {
				using (var cierre = new EventWaitHandle(false, EventResetMode.AutoReset, Programa.NombreUnico("cerrar"))) {
					if (cierre.WaitOne()) hilo.BeginInvoke(new Action(Salir));
				}
			}) { IsBackground = true }.Start();

			Prueba.Enganchar(this, servidor);

			if (!oculto && Datos.Dispositivos.Count == 0) AbrirVinculo();

			if (Environment.GetCommandLineArgs().Contains("--buscar-actualizacion"))
				BuscarActualizacion();
		}

		/// <summary>
		/// The initial state is assigned before the handler is attached, so building the item
		/// writes nothing back.
		/// </summary>
		static ToolStripMenuItem Casilla(string clave, Func<bool> leer, Action<bool> poner) {
			var item = new ToolStripMenuItem(Textos.T(clave)) {
				CheckOnClick = true,
				Checked = leer()
			};
			item.CheckedChanged += (s, e) => poner(item.Checked);
			return item;
		}

		void AbrirVinculoOCarpeta() {
			if (Datos.Dispositivos.Count == 0) {
				AbrirVinculo();
				return;
			}

			AbrirCarpeta();
		}

		void AbrirCarpeta() {
			Directory.CreateDirectory(Datos.Recibidos);
			Process.Start("explorer.exe", "\"" + Datos.Recibidos + "\"");
		}

		void ArmarCelus() {
			menuCelus.DropDownItems.Clear();
			List<Dispositivo> todos;
			// Copies the list under the lock, so the menu is built without holding it.
			lock (Datos.Cerrojo) todos = Datos.Dispositivos.ToList();

			if (todos.Count == 0)
				menuCelus.DropDownItems.Add(new ToolStripMenuItem(Textos.T("ninguno")) {
					Enabled = false
				});

			foreach (var d in todos) {
				var item = new ToolStripMenuItem(d.Nombre);
				item.DropDownItems.Add(Textos.T("desvincular"), null, (s, a) => {
					// Removes every device with that Id, then persists the list.
					lock (Datos.Cerrojo) Datos.Dispositivos.RemoveAll(x => x.Id == d.Id);
					Datos.GuardarDispositivos();
				});
				menuCelus.DropDownItems.Add(item);
			}
		}

		public void AbrirVinculo() {
			// Only one link window exists at a time. Closing it also closes pairing on the server.
			if (ventana?.IsDisposed == false) {
				ventana.Activate();
				return;
			}
			ventana = new VentanaVinculo(servidor);
			ventana.FormClosed += (s, e) => {
				servidor.CerrarVinculo();
				ventana = null;
			};
			ventana.Show();
		}

		void BuscarActualizacion() {
			Actualizador.Buscar(texto => hilo.BeginInvoke(new Action(() => aviso.MostrarTexto(texto))));
		}

		void AlVincular(Dispositivo d) {
			ventana?.Close();

			// When exactly one device is stored, autostart is turned on.
			if (Datos.Dispositivos.Count == 1) Inicio.Poner(true);

			Sonido.Sonar();
			aviso.MostrarTexto(Textos.T("listo") + ": " + d.Nombre);
		}
		public void AlLlegar(Recibido r) {
			// Restarting the timer on each arrival debounces the batch. Example: three images 300
			// ms apart are delivered 700 ms after the third.
			tanda.Add(r);
			espera.Stop();
			espera.Start();
		}

		void Entregar() {
			espera.Stop();
			// The batch is copied and cleared on the UI thread, so arrivals during the background
			// work start a new batch.
			var lote = tanda.ToList();
			tanda.Clear();
			// Thumbnail sizes are read on the UI thread before the work is queued.
			var ancho = aviso.AnchoImagen;
			var alto = aviso.AltoImagen;

			ThreadPool.QueueUserWorkItem(_ => {
				var imagen = Portapapeles.UltimaImagen(lote, out var ruta);
				// A thumbnail is made only when the image came from the batch's last item.
				var miniatura = imagen != null && ruta == lote.Last().Ruta ?
					Imagenes.Miniatura(imagen, ancho, alto) : null;

				hilo.BeginInvoke(new Action(() => {
					// Clipboard work goes back to the UI thread, because the clipboard needs an
					// STA thread.
					var copiado = Portapapeles.Copiar(lote, imagen);
					imagen?.Dispose();
					Aviso.DevolverMemoria();
					Sonido.Sonar();
					aviso.Mostrar(lote, copiado, miniatura);
					if (copiado && Datos.PegarSolo) Portapapeles.ApretarPegar();
				}));
			});
		}

		public void Salir() {
			// The icon is hidden first, so it does not linger in the tray after exit.
			icono.Visible = false;
			servidor.Apagar();
			ExitThread();
		}

		class RendererOscuro : ToolStripProfessionalRenderer {

			public RendererOscuro() : base(new Colores()) { }

			protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) {
				e.TextColor = e.Item.Enabled ? Tema.Texto : Tema.Tenue;
				base.OnRenderItemText(e);
			}

			protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) {
				e.ArrowColor = Tema.Tenue;
				base.OnRenderArrow(e);
			}

			/// <summary>
			/// Draws the theme's check icon in place of the default check mark.
			/// </summary>
			protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) {
				var r = e.ImageRectangle;
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				Tema.Icono(e.Graphics, "ok", r, Tema.Acento, 2.6f);
			}

			class Colores : ProfessionalColorTable {
				public override Color ToolStripDropDownBackground => Tema.Fondo;
				public override Color MenuBorder => Tema.Fondo2;
				public override Color MenuItemBorder => Tema.Fondo2;
				public override Color MenuItemSelected => Tema.Fondo2;
				public override Color MenuItemSelectedGradientBegin => Tema.Fondo2;
				public override Color MenuItemSelectedGradientEnd => Tema.Fondo2;
				public override Color ImageMarginGradientBegin => Tema.Fondo;
				public override Color ImageMarginGradientMiddle => Tema.Fondo;
				public override Color ImageMarginGradientEnd => Tema.Fondo;
				public override Color SeparatorDark => Tema.Fondo2;
				public override Color SeparatorLight => Tema.Fondo2;
				public override Color CheckBackground => Tema.Fondo;
				public override Color CheckSelectedBackground => Tema.Fondo2;
				public override Color CheckPressedBackground => Tema.Fondo2;
			}
		}
	}

	class VentanaVinculo : Form {

		const int MinutosValidez = 5;

		readonly Servidor servidor;
		readonly PictureBox qr = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
		readonly Label frase = new Label { TextAlign = ContentAlignment.MiddleCenter };
		readonly LinkLabel verCodigo = new LinkLabel { TextAlign = ContentAlignment.MiddleCenter, LinkBehavior = LinkBehavior.HoverUnderline };
		readonly TextBox codigo = new TextBox { ReadOnly = true, BorderStyle = BorderStyle.None, TextAlign = HorizontalAlignment.Center, Visible = false };
		readonly Button red = new Button { FlatStyle = FlatStyle.System };
		/// <summary>
		/// 5 minutes × 60 × 1000 = 300000 ms between code refreshes.
		/// </summary>
		readonly System.Windows.Forms.Timer renovar = new System.Windows.Forms.Timer { Interval = MinutosValidez * 60 * 1000 };

		public VentanaVinculo(Servidor servidor) {
			this.servidor = servidor;
			this.Text = "Tachán";
			this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.BackColor = Tema.Suelo;

			float escala;
			// Example: at 144 DPI the scale is 1.5, so k(320) = 480 pixels.
			using (var dibujo = CreateGraphics()) escala = dibujo.DpiX / 96f;
			int k(int v) => (int)(v * escala);

			ClientSize = new Size(k(320), k(400));

			qr.SetBounds(k(40), k(24), k(240), k(240));
			qr.BackColor = Color.White;

			frase.SetBounds(0, k(276), k(320), k(30));
			frase.Text = Textos.T("escanea");
			frase.Font = new Font("Segoe UI Semibold", 11.5f);
			frase.ForeColor = Tema.Texto;

			verCodigo.SetBounds(0, k(310), k(320), k(22));
			verCodigo.Text = Textos.T("codigo");
			verCodigo.Font = new Font("Segoe UI", 9f);
			verCodigo.LinkColor = Tema.Tenue;
			verCodigo.ActiveLinkColor = Tema.Acento;
			verCodigo.LinkClicked += (s, e) => {
				verCodigo.Visible = false;
				codigo.Visible = true;
			};

			codigo.SetBounds(k(10), k(312), k(300), k(22));
			codigo.BackColor = Tema.Suelo;
			codigo.ForeColor = Tema.Texto;
			codigo.Font = new Font("Consolas", 8.5f);

			red.SetBounds(k(60), k(346), k(200), k(36));
			red.Text = Textos.T("red");
			red.Font = new Font("Segoe UI", 9f);
			red.Visible = false;
			SendMessage(red.Handle, 0x160C, IntPtr.Zero, (IntPtr)1);
			// After the elevation attempt, the button stays visible only while no rule is found.
			red.Click += (s, e) => {
				Firewall.PedirPermiso();
				red.Visible = !Firewall.Permitido();
			};

			Controls.AddRange(new Control[] { qr, frase, verCodigo, codigo, red });

			int tema = 1;
			DwmSetWindowAttribute(Handle, 20, ref tema, 4);

			renovar.Tick += (s, e) => Refrescar();
			renovar.Start();
			Refrescar();

			// The firewall check starts netsh, so it runs off the UI thread. BeginInvoke needs a
			// handle, so the thread starts only once the handle exists. If the window goes away
			// first, InvalidOperationException is ignored.
			var consulta = new Thread(() => {
				var permitido = Firewall.Permitido();
				try {
					BeginInvoke(new Action(() => red.Visible = !permitido));
				}
				catch (InvalidOperationException) {
				}
			}) { IsBackground = true };
			if (IsHandleCreated) consulta.Start();
			else HandleCreated += (s, e) => consulta.Start();

			FormClosed += (s, e) => renovar.Stop();
		}

		public void Refrescar() {
			// A new code is requested on every call: from the timer, from the server's exhaustion
			// event and once at construction. The machine name is escaped for the link, and the
			// previous QR image is disposed before being replaced.
			var nuevoCodigo = servidor.AbrirVinculo();
			var enlace = "https://pelvaza.com/tachan/#c=" + nuevoCodigo + "&n=" + Uri.EscapeDataString(Environment.MachineName);
			codigo.Text = nuevoCodigo;
			qr.Image?.Dispose();
			qr.Image = Qr.Crear(enlace).Imagen(8, 3);
			Prueba.AnotarCodigo(enlace, qr.Image);
		}

		[DllImport("dwmapi.dll")]
		static extern int DwmSetWindowAttribute(IntPtr ventana, int atributo, ref int valor, int tamano);

		// BCM_SETSHIELD: el escudito del UAC en el botón.
		[DllImport("user32.dll")]
		static extern IntPtr SendMessage(IntPtr ventana, int mensaje, IntPtr w, IntPtr l);
	}

	static class Prueba {
		public static void Enganchar(Bandeja bandeja, Servidor servidor) {
			// Does nothing outside test runs. The port file lets external tooling find the server.
			if (!Datos.EsPrueba) return;

			File.WriteAllText(Path.Combine(Datos.Carpeta, "puerto.txt"), servidor.Puerto.ToString());
			Sonido.Guardar(Path.Combine(Datos.Carpeta, "sonido.wav"));
		}

		public static void AnotarCodigo(string enlace, Image qr) {
			if (!Datos.EsPrueba) return;

			qr.Save(Path.Combine(Datos.Carpeta, "qr.png"));
			File.WriteAllText(Path.Combine(Datos.Carpeta, "enlace.txt"), enlace);
		}
	}
}
