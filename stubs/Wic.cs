// Stand-in de WIC (PresentationCore, System.Windows.Media.Imaging), que Mono
// no tiene. Solo se compila fuera de Windows. Sin los codecs de Windows no
// decodifica nada: como WIC ante un formato que no conoce, dice
// NotSupportedException, y Imagenes.AbrirConWic devuelve null.
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Media.Imaging
{
    enum BitmapCreateOptions { None }
    enum BitmapCacheOption { OnLoad }

    sealed class BitmapFrame { }

    abstract class BitmapDecoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        public static BitmapDecoder Create(Stream flujo, BitmapCreateOptions opciones, BitmapCacheOption cache)
        {
            throw new NotSupportedException("Sin WIC no hay codecs de Windows.");
        }
    }

    abstract class BitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();

        public void Save(Stream flujo)
        {
            throw new NotSupportedException("Sin WIC no hay codecs de Windows.");
        }
    }

    sealed class PngBitmapEncoder : BitmapEncoder { }
}
