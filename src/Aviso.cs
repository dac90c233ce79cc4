/*
 * A borderless, topmost popup that appears at the bottom right of the primary screen's working
 * area without taking focus. It shows either a plain message or the newest item of a received
 * batch, with a thumbnail and copy and open buttons. Every showing restarts a six-second timer
 * that hides it again. Sizes are written at 96 DPI and scaled by the DPI read once in the
 * constructor. The batch from the last Mostrar call stays in a field so that the buttons act on it
 * later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Tachan
{
    // El cartelito de abajo, junto a la bandeja: lo que llegó, con su
    // miniatura, o un mensaje. Se va solo a los pocos segundos.
    class Aviso : Form
    {
        const int SegundosVisible = 6;

        readonly PictureBox imagen = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        readonly Label texto = new Label { AutoEllipsis = true };
        readonly Panel marca = new Panel();
        readonly Button copiar = new Button { FlatStyle = FlatStyle.Flat };
        readonly Button abrir = new Button { FlatStyle = FlatStyle.Flat };
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and can call Hide directly.
        /// </summary>
        readonly Timer ocultar = new Timer { Interval = SegundosVisible * 1000 };
        readonly float escala;
        /// <summary>
        /// Mostrar sets this and the buttons read it later; after a MostrarTexto call it still
        /// holds the previous batch.
        /// </summary>
        List<Recibido> lote;

        public Aviso()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Tema.Fondo;
            // This is the DPI scale factor, so 144 DPI gives 1.5. It is read only once, so a later
            // DPI change is not picked up.
            using (Graphics dibujo = CreateGraphics()) escala = dibujo.DpiX / 96f;

            texto.ForeColor = Tema.Texto;
            texto.Font = new Font("Segoe UI", 10f);
            marca.Paint += (s, e) => Tema.Icono(e.Graphics, "ok", marca.ClientRectangle, Tema.Acento, 2.6f);
            foreach (Button b in new[] { copiar, abrir })
            {
                b.ForeColor = Tema.Texto;
                b.BackColor = Tema.Fondo2;
                b.FlatAppearance.BorderColor = Tema.Fondo2;
                b.Font = new Font("Segoe UI", 9f);
            }
            copiar.Text = Textos.T("copiar");
            // The check mark shows the result that Portapapeles.Copiar returned.
            copiar.Click += (s, e) => marca.Visible = Portapapeles.Copiar(lote);
            abrir.Text = Textos.T("abrir");
            abrir.Click += (s, e) => Abrir();
            Controls.AddRange(new Control[] { imagen, texto, marca, copiar, abrir });

            ocultar.Tick += (s, e) => { ocultar.Stop(); Hide(); };
        }

        /// <summary>
        /// Converts a 96-DPI length to pixels and truncates the result. At scale 1.5, k(340) is 510
        /// and k(10) is 15.
        /// </summary>
        int k(int v) { return (int)(v * escala); }

        public int AnchoImagen { get { return k(96); } }
        public int AltoImagen { get { return k(80); } }

        protected override bool ShowWithoutActivation { get { return true; } }

        public void MostrarTexto(string mensaje)
        {
            texto.Text = mensaje;
            Presentar(false);
        }

        public void Mostrar(List<Recibido> lote, bool copiado, Bitmap miniatura)
        {
            this.lote = lote;
            Recibido ultimo = lote.Last();
            string archivo = UltimoArchivo();
            // The old thumbnail is disposed before it is replaced, so repeated batches don't pile
            // up undisposed bitmaps.
            imagen.Image?.Dispose();
            // A thumbnail passed in takes priority. Otherwise the shell thumbnail of the newest
            // item that has a path is used, which need not be the last item, at the larger box
            // side. A batch with no files shows no image.
            imagen.Image = miniatura ?? (archivo == null ? null : Imagenes.MiniaturaDeShell(archivo, Math.Max(AnchoImagen, AltoImagen)));
            texto.Text = ultimo.Ruta != null ? Path.GetFileName(ultimo.Ruta) : ultimo.Texto;
            marca.Visible = copiado;
            Presentar(true);
        }

        string UltimoArchivo()
        {
            return lote.LastOrDefault(r => r.Ruta != null)?.Ruta;
        }

        // El archivo más nuevo si es de los que se abren sin riesgo; si no, la carpeta.
        void Abrir()
        {
            string archivo = UltimoArchivo();
            // The quotes keep a path that contains spaces as a single argument to explorer.
            Process.Start("explorer.exe", "\"" + (archivo != null && Imagenes.SeguroDeAbrir(archivo) ? archivo : Datos.Recibidos) + "\"");
        }

        void Presentar(bool lote)
        {
            // A batch uses a 340x100 layout and a message uses 340x44. Without the image, the
            // label widens from 190 to 312 and starts at 14 instead of 116.
            ClientSize = new Size(k(340), lote ? k(100) : k(44));
            imagen.SetBounds(k(10), k(10), AnchoImagen, AltoImagen);
            texto.SetBounds(lote ? k(116) : k(14), k(10), lote ? k(190) : k(312), k(24));
            marca.SetBounds(k(310), k(10), k(20), k(20));
            copiar.SetBounds(k(116), k(62), k(100), k(28));
            abrir.SetBounds(k(226), k(62), k(100), k(28));
            imagen.Visible = copiar.Visible = abrir.Visible = lote;
            // A message never shows the check mark, even if an earlier batch left it visible.
            if (!lote) marca.Visible = false;

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The position is set after ClientSize so that Width and Height are already final.
            // This keeps the popup 12 units inside the working area, above the taskbar.
            Location = new Point(area.Right - Width - k(12), area.Bottom - Height - k(12));
            Show();
            ocultar.Stop();
            // Stop followed by Start restarts the countdown, so each new notice gets the full six
            // seconds.
            ocultar.Start();
        }

        // Lo que deja una foto grande decodificada se devuelve enseguida.
        public static void DevolverMemoria()
        {
            // WaitForPendingFinalizers blocks until the finalizers of objects that just became
            // unreachable have run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
