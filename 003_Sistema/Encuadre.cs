using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renvedor.Comunicacion
{
    /// <summary>Tramas del canal en modo byte: longitud de 4 bytes little-endian seguida del JSON UTF-8.</summary>
    internal static class Encuadre
    {
        /// <summary>
        /// Reads one frame: the 4-byte header first, then exactly that many body bytes. The length
        /// is checked before the body buffer is allocated, so a bad header cannot force a large
        /// allocation.
        /// </summary>
        internal static async Task<Byte[]> LeerAsincrono(Stream canal, CancellationToken cancelacion)
        {
            Byte[] cabecera = await LeerExactoAsincrono(canal, 4, cancelacion).ConfigureAwait(false);
            // Little-endian: header bytes 05 01 00 00 give 5 + 1 × 256 = 261.
            UInt32 longitud = (UInt32)cabecera[0] | (UInt32)cabecera[1] << 8 | (UInt32)cabecera[2] << 16 | (UInt32)cabecera[3] << 24;
            if (longitud < 1 || longitud > JsonEstricto.LimiteBytes) { throw JsonEstricto.Invalido(); }
            // The cast cannot overflow because the length was just limited to LimiteBytes.
            return await LeerExactoAsincrono(canal, (Int32)longitud, cancelacion).ConfigureAwait(false);
        }

        internal static async Task EscribirAsincrono(Stream canal, Byte[] mensaje, CancellationToken cancelacion)
        {
            // The bounds match LeerAsincrono, so every frame written here can be read back.
            if (mensaje == null || mensaje.Length < 1 || mensaje.Length > JsonEstricto.LimiteBytes) { throw JsonEstricto.Invalido(); }
            Byte[] trama = new Byte[4 + mensaje.Length];
            trama[0] = (Byte)mensaje.Length;
            trama[1] = (Byte)(mensaje.Length >> 8);
            trama[2] = (Byte)(mensaje.Length >> 16);
            trama[3] = (Byte)(mensaje.Length >> 24);
            Buffer.BlockCopy(mensaje, 0, trama, 4, mensaje.Length);
            // Header and body sit in one buffer, so they go out in a single WriteAsync call.
            await canal.WriteAsync(trama, 0, trama.Length, cancelacion).ConfigureAwait(false);
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, hence the loop. A return of 0 means the
        /// stream ended, and a partial frame throws instead of coming back short.
        /// </summary>
        private static async Task<Byte[]> LeerExactoAsincrono(Stream canal, Int32 cantidad, CancellationToken cancelacion)
        {
            Byte[] datos = new Byte[cantidad];
            Int32 leidos = 0;
            while (leidos < cantidad)
            {
                Int32 parte = await canal.ReadAsync(datos, leidos, cantidad - leidos, cancelacion).ConfigureAwait(false);
                if (parte == 0) { throw new EndOfStreamException("El canal se cerró antes de completar la trama."); }
                leidos += parte;
            }
            return datos;
        }
    }
}
