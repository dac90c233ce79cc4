using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Tachan
{
    static class Imagenes
    {
        // Lo que es seguro abrir con doble clic: imágenes, videos y audio.
        static readonly string[] Abribles = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic", ".heif",
            ".tif", ".tiff", ".mp4", ".mov", ".m4v", ".webm", ".mkv", ".avi", ".3gp",
            ".mp3", ".m4a", ".ogg", ".wav", ".opus" };
        const int PropOrientacion = 0x0112;

        public static bool SeguroDeAbrir(string ruta)
        {
            // The extension is lowered before the lookup, so ".JPG" counts. A path with no
            // extension gives "", which is not in the list.
            return Abribles.Contains(System.IO.Path.GetExtension(ruta).ToLowerInvariant());
        }

        public static Bitmap Abrir(string ruta)
        {
            try
            {
                // FileShare.Read lets other programs read the file while it is being decoded.
                using (System.IO.FileStream fs = new System.IO.FileStream(ruta, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (Image original = Image.FromStream(fs))
                {
                    // Se copia a un mapa de bits en memoria: así GDI+ no se
                    // queda con el archivo abierto.
                    PixelFormat formato = Image.IsAlphaPixelFormat(original.PixelFormat)
                        ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb;
                    Bitmap b = new Bitmap(original.Width, original.Height, formato);
                    using (Graphics g = Graphics.FromImage(b)) g.DrawImage(original, 0, 0, original.Width, original.Height);
                    // Enderezada derecho: la cámara guarda la foto como salió del
                    // sensor y deja escrita la orientación para el que la lea.
                    if (Array.IndexOf(original.PropertyIdList, PropOrientacion) >= 0)
                        switch (BitConverter.ToUInt16(original.GetPropertyItem(PropOrientacion).Value, 0))
                        {
                            case 2: b.RotateFlip(RotateFlipType.RotateNoneFlipX); break;
                            case 3: b.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
                            case 4: b.RotateFlip(RotateFlipType.Rotate180FlipX); break;
                            case 5: b.RotateFlip(RotateFlipType.Rotate90FlipX); break;
                            case 6: b.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                            case 7: b.RotateFlip(RotateFlipType.Rotate270FlipX); break;
                            case 8: b.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                        }
                    return b;
                }
            }
            catch (Exception) { } // lo que GDI+ no sabe leer se prueba con WIC
            return AbrirConWic(ruta);
        }

        // El decodificador de Windows (WIC) en lugar del de GDI+: con los codecs
        // instalados abre WebP, HEIF y otros; de una animación, el primer cuadro.
        static Bitmap AbrirConWic(string ruta)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(ruta, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    // OnLoad decodes every pixel right away. Without it the frame would still need
                    // fs after fs is closed.
                    BitmapFrame marco = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
                    BitmapEncoder codificador = new PngBitmapEncoder();
                    codificador.Frames.Add(marco);
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        // Re-encoding as PNG gives GDI+ a format it can read and keeps any alpha.
                        codificador.Save(ms);
                        // Rewinds the stream so FromStream reads from the first byte.
                        ms.Position = 0;
                        // new Bitmap copies the pixels, so ms can be disposed. An Image from
                        // FromStream needs its stream for as long as it lives.
                        using (Image png = Image.FromStream(ms)) return new Bitmap(png);
                    }
                }
            }
            catch (Exception) { return null; }
        }

        // Achica la imagen para que entre en el tamaño dado, sin agrandarla.
        public static Bitmap Miniatura(Bitmap imagen, int anchoMaximo, int altoMaximo)
        {
            // The scale is capped at 1, so images are never enlarged. For example, 4000×3000 into
            // 200×200 gives min(0.05, 0.0667) = 0.05, which is 200×150.
            double escala = Math.Min(1.0, Math.Min((double)anchoMaximo / imagen.Width, (double)altoMaximo / imagen.Height));
            // At least 1 pixel per side, even for a very thin image or a zero maximum.
            int w = Math.Max(1, (int)(imagen.Width * escala)), h = Math.Max(1, (int)(imagen.Height * escala));
            Bitmap chica = new Bitmap(w, h, Image.IsAlphaPixelFormat(imagen.PixelFormat)
                ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(chica))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(imagen, 0, 0, w, h);
            }
            return chica;
        }

        // Las miniaturas que Windows tiene de cada archivo, las mismas del
        // Explorador. Lo que el .NET no abre lo dibuja el sistema solo.
        public static Bitmap MiniaturaDeShell(string ruta, int lado)
        {
            try
            {
                Guid fabrica = new Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b");
                IShellItemImageFactory item;
                // PreserveSig = false turns a failing HRESULT into an exception, which the catch
                // turns into null.
                SHCreateItemFromParsingName(ruta, IntPtr.Zero, ref fabrica, out item);
                try
                {
                    IntPtr hbmp;
                    // The size is a bound, not an exact size: lado by lado pixels at most.
                    item.GetImage(new Tamano { Ancho = lado, Alto = lado }, 0, out hbmp);
                    try
                    {
                        using (Bitmap paso = Bitmap.FromHbitmap(hbmp))
                        {
                            // FromHbitmap pierde el canal alfa: se copian los
                            // bytes tal cual a un mapa de bits que lo tiene.
                            Bitmap copia = new Bitmap(paso.Width, paso.Height, PixelFormat.Format32bppArgb);
                            Rectangle area = new Rectangle(0, 0, paso.Width, paso.Height);
                            BitmapData origen = paso.LockBits(area,
                                ImageLockMode.ReadOnly, paso.PixelFormat);
                            try
                            {
                                BitmapData destino = copia.LockBits(area,
                                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                for (int f = 0; f < paso.Height; f++)
                                {
                                    // Assumes 4 bytes per pixel. Rows are copied one by one
                                    // because the two strides may differ.
                                    byte[] fila = new byte[paso.Width * 4];
                                    Marshal.Copy(origen.Scan0 + f * origen.Stride, fila, 0, fila.Length);
                                    Marshal.Copy(fila, 0, destino.Scan0 + f * destino.Stride, fila.Length);
                                }
                                copia.UnlockBits(destino);
                            }
                            finally { paso.UnlockBits(origen); }
                            return copia;
                        }
                    }
                    finally { DeleteObject(hbmp); }
                }
                finally { Marshal.ReleaseComObject(item); }
            }
            catch (Exception) { return null; }
        }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            void GetImage(Tamano tamano, int opciones, out IntPtr bitmap);
        }
        /// <summary>
        /// Two ints in this order, matching the native SIZE the method expects.
        /// </summary>
        struct Tamano { public int Ancho, Alto; }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string ruta, IntPtr contexto, ref Guid iid, out IShellItemImageFactory item);
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr objeto);
    }
}
