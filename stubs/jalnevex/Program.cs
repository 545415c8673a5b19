// Stand-in for the Jalnevex cloud, which can't be had here: a small HTTP server on 127.0.0.1 that serves the routes
// Jalnevex.SDK calls under api/agentes/v1/ (login, configuracion, heartbeat, session/refresh, telemetria, ddns, me).
// It knows one agent (GUID and secret), keeps sessions with an expiry, accepts telemetry and prints each accepted
// observation, and serves a DDNS catalogue read from a JSON file, applying intentions to it in memory.
using System.Globalization;
using System.IO;

namespace Jalnevex.Nube
{
    internal sealed class OpcionesNube
    {
        internal const string Uso = "Uso: Jalnevex.Nube.exe --puerto N --agente GUID (--secreto S | --secreto-archivo RUTA) [--ddns RUTA.json] [--ttl SEGUNDOS] [--latido SEGUNDOS] [--max-lote N]";
        internal int Puerto;
        internal Guid Agente;
        internal string Secreto;
        internal string ArchivoDdns;
        internal int TtlSesion = 300;
        internal int IntervaloLatido = 60;
        internal int MaxLote = 500;

        internal static OpcionesNube Leer(string[] args)
        {
            var o = new OpcionesNube();
            for (int i = 0; i < args.Length; i += 2)
            {
                string valor = i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("Falta el valor de " + args[i]);
                switch (args[i])
                {
                    case "--puerto": o.Puerto = Numero(valor, 1, 65535); break;
                    case "--agente": if (!Guid.TryParse(valor, out o.Agente) || o.Agente == Guid.Empty) throw new ArgumentException("GUID de agente no válido."); break;
                    case "--secreto": o.Secreto = valor; break;
                    case "--secreto-archivo": o.Secreto = File.ReadAllText(valor).Trim(); break;
                    case "--ddns": o.ArchivoDdns = valor; break;
                    case "--ttl": o.TtlSesion = Numero(valor, 2, 86400); break;
                    case "--latido": o.IntervaloLatido = Numero(valor, 1, 86400); break;
                    case "--max-lote": o.MaxLote = Numero(valor, 1, 500); break;
                    default: throw new ArgumentException("Argumento desconocido: " + args[i]);
                }
            }
            if (o.Puerto == 0 || o.Agente == Guid.Empty || string.IsNullOrEmpty(o.Secreto)) throw new ArgumentException("Se requieren --puerto, --agente y el secreto.");
            return o;
        }

        private static int Numero(string texto, int minimo, int maximo)
        {
            if (!int.TryParse(texto, NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n < minimo || n > maximo)
                throw new ArgumentException("Valor fuera de rango: " + texto);
            return n;
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            OpcionesNube opciones;
            try { opciones = OpcionesNube.Leer(args); }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException) { Console.Error.WriteLine(ex.Message); Console.Error.WriteLine(OpcionesNube.Uso); return 2; }
            NubeJalnevex nube;
            try { nube = new NubeJalnevex(opciones); }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException) { Console.Error.WriteLine(ex.Message); return 2; }
            using (var fin = new ManualResetEvent(false))
            using (nube)
            {
                nube.Iniciar();
                Console.WriteLine("Jalnevex (stand-in) escuchando en http://127.0.0.1:{0}/ para el agente {1}. Ctrl+C para terminar.", opciones.Puerto, opciones.Agente.ToString("D"));
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; fin.Set(); };
                fin.WaitOne();
            }
            return 0;
        }
    }
}
