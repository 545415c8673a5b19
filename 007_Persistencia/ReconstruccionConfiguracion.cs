using System;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Renvedor.Persistencia
{
    /// <summary>
    /// Reconstruye la base propia ausente o dañada: una candidata nueva (pierde conexión, ajustes y auditoría) se
    /// autocontiene, un marcador anuncia la sustitución y la base se reemplaza; Reanudar completa una sustitución
    /// anunciada o retira una candidata que no llegó a anunciarse.
    /// </summary>
    public sealed class ReconstruccionConfiguracion
    {
        private readonly IProtectorSecreto protector;
        private readonly Action<EtapaReconstruccion> observar;
        private readonly string basePropia, marcador, directorioCandidata, candidata;

        public ReconstruccionConfiguracion(string raiz, IProtectorSecreto protector, Action<EtapaReconstruccion> observar = null)
        {
            this.protector = protector ?? throw new ArgumentNullException("protector");
            this.observar = observar;
            basePropia = RutasRepositorio.Resolver(raiz, "service.sqlite3");
            marcador = RutasRepositorio.Resolver(raiz, "service.rebuild");
            directorioCandidata = RutasRepositorio.Resolver(raiz, "rebuild");
            candidata = Path.Combine(directorioCandidata, "service.sqlite3");
        }

        /// <summary>
        /// Only "reemplazando" finishes a pending replacement, and "completada" only cleans up. A
        /// missing marker, "preparada" or any other text discards the candidate and leaves the base
        /// untouched.
        /// </summary>
        public void Reanudar()
        {
            RutasRepositorio.ExigirSinImpersonacion();
            var estado = File.Exists(marcador) ? File.ReadAllText(marcador) : null;
            if (estado == "reemplazando") Reemplazar();
            else if (estado == "completada") Retirar();
            else Descartar();
        }

        public void Ejecutar(Guid solicitud, string huella, ActorCambio actor, Action reemplazoPosible)
        {
            if (actor == null || reemplazoPosible == null) throw new ArgumentNullException("actor");
            RutasRepositorio.ExigirSinImpersonacion();
            // Leftovers from an interrupted run are removed first. Otherwise Crear meets an
            // existing candidate file and throws base_existente.
            Descartar();
            Directory.CreateDirectory(directorioCandidata);
            using (var nueva = RepositorioConfiguracion.Crear(directorioCandidata, protector))
            {
                nueva.Escribir(e =>
                {
                    e.MarcarAntecedenteRedDesconocido();
                    e.AgregarAuditoria(actor.Iniciador, actor.Ejecutor, actor.Sesion, "RebuildConfiguration", e.LeerRevision(),
                        new[] { "conexion", "ajustes", "auditoria" }, "ok");
                    e.GuardarResultado(new ResultadoPersistido(solicitud, huella, actor.Iniciador, "ok", e.LeerEpoca(), e.LeerRevision(),
                        DateTimeOffset.UtcNow, actor.Ejecutor, actor.Sesion, null, null));
                });
                // The candidate is checkpointed and taken out of WAL, so it is one self-contained
                // file that can be moved without sidecars.
                nueva.HacerAutocontenida();
            }
            Etapa(EtapaReconstruccion.CandidataCerrada);
            // "preparada" is durable before the callback runs, so a crash inside the callback
            // resumes as a discard. Only once "reemplazando" is on disk will Reanudar complete the
            // swap.
            Marcar("preparada", EtapaReconstruccion.MarcadorPreparado);
            reemplazoPosible();
            Marcar("reemplazando", EtapaReconstruccion.MarcadorReemplazando);
            Reemplazar();
        }

        private void Reemplazar()
        {
            // If the candidate is already gone, an earlier attempt moved it, and only completion
            // remains.
            if (File.Exists(candidata))
            {
                var config = new SqliteConnectionStringBuilder { DataSource = candidata, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
                // The candidate is validated read-only before the base is touched. A bad candidate
                // throws and leaves both the base and the marker in place for the next Reanudar.
                using (var conexion = new SqliteConnection(config.ToString())) { conexion.Open(); RepositorioConfiguracion.ValidarFormato(conexion); }
                // The old base's sidecars must go before the swap, or SQLite could apply an old
                // WAL or journal to the new file. File.Delete does not throw when a file is
                // absent.
                foreach (var sidecar in new[] { "-wal", "-shm", "-journal" }) File.Delete(basePropia + sidecar);
                Etapa(EtapaReconstruccion.SidecarsRetirados);
                // File.Replace needs an existing destination, so Move is used when no base exists.
                if (File.Exists(basePropia)) File.Replace(candidata, basePropia, null);
                else File.Move(candidata, basePropia);
            }
            Etapa(EtapaReconstruccion.BaseReemplazada);
            Marcar("completada", EtapaReconstruccion.MarcadorCompletado);
            Retirar();
        }

        private void Marcar(string estado, EtapaReconstruccion etapa)
        {
            var bytes = Encoding.ASCII.GetBytes(estado);
            // Flush(true) forces the marker to disk, so its state survives a crash before the next
            // step.
            using (var archivo = new FileStream(marcador, FileMode.Create, FileAccess.Write, FileShare.None))
            { archivo.Write(bytes, 0, bytes.Length); archivo.Flush(true); }
            Etapa(etapa);
        }

        private void Retirar() { Descartar(); Etapa(EtapaReconstruccion.MarcadorRetirado); }

        private void Descartar()
        {
            if (Directory.Exists(directorioCandidata)) Directory.Delete(directorioCandidata, true);
            File.Delete(marcador);
        }

        private void Etapa(EtapaReconstruccion etapa) { observar?.Invoke(etapa); }
    }
}
