using System;
using System.Text;

namespace Tachan
{
    // Lo que viaja del escritorio al celu para vincularse: dónde estoy, qué
    // secreto uso y cómo me reconoces. 22 bytes, a base32 sin relleno: el código
    // queda en 36 letras y entra en cualquier QR.
    static class CodigoVinculo
    {
        /// <summary>
        /// Lowercase letters plus the digits 2 to 7, 32 symbols in all, so each letter carries
        /// exactly 5 bits.
        /// </summary>
        const string Alfabeto = "abcdefghijklmnopqrstuvwxyz234567";

        /// <summary>
        /// Only the first 4 bytes of ip, 6 of secreto and 10 of huella are used, so shorter arrays
        /// throw. The port goes high byte first, and only its low 16 bits are kept.
        /// </summary>
        public static string Armar(byte[] ip, int puerto, byte[] secreto, byte[] huella)
        {
            byte[] datos = new byte[22];
            Array.Copy(ip, 0, datos, 0, 4);
            datos[4] = (byte)(puerto >> 8); datos[5] = (byte)puerto;
            Array.Copy(secreto, 0, datos, 6, 6);
            Array.Copy(huella, 0, datos, 12, 10);

            StringBuilder sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in datos)
            {
                buffer = (buffer << 8) | b; bits += 8;
                while (bits >= 5) { sb.Append(Alfabeto[(buffer >> (bits - 5)) & 31]); bits -= 5; }
                // Drops the bits already turned into letters, so buffer never holds more than 12
                // bits.
                buffer &= (1 << bits) - 1;
            }
            if (bits > 0) sb.Append(Alfabeto[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }
    }
}
