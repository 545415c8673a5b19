/*
 * Holds the current GUI preferences and treats the registry as the real startup state, while the
 * preferences file stores the other settings. The constructor reads both sources once and writes
 * neither. Later changes go through Notificar, SeleccionarTema and Iniciar; each refuses to write
 * when the file could not be read. Failures of the types EsFallo accepts are reported through
 * Incidencia and a false result.
 */
using System;
using System.IO;
using System.Security;

namespace Renvedor.InterfazWpf
{
    internal sealed class SesionPreferenciasWpf
    {
        private readonly ArchivoPreferenciasWpf archivo;
        private readonly InicioUsuarioWpf inicio;
        /// <summary>
        /// Registry notice kept across successful file saves, so it reappears in Incidencia after a
        /// save replaces other messages.
        /// </summary>
        private string incidenciaRegistro;

        internal PreferenciasWpf Actual { get; private set; }
        internal string Incidencia { get; private set; }
        /// <summary>
        /// False when the file read returned a message; it never changes afterwards, so a damaged
        /// file blocks every write until the program is reopened.
        /// </summary>
        internal bool ArchivoLegible { get; }

        internal SesionPreferenciasWpf(ArchivoPreferenciasWpf archivo, InicioUsuarioWpf inicio)
        {
            this.archivo = archivo;
            this.inicio = inicio;
            string mensajeArchivo;
            string mensajeRegistro = null;
            PreferenciasWpf preferencias = archivo.Leer(out mensajeArchivo);
            ArchivoLegible = mensajeArchivo == null;
            bool iniciar = false;
            try
            {
                iniciar = inicio.Consultar(out mensajeRegistro);
            }
            catch (Exception error) when (EsFallo(error))
            {
                mensajeRegistro = "No se pudo consultar el inicio de Renvedor de esta cuenta.";
            }
            // If the registry could not be read, the file's value stands in; if it was read and
            // disagrees with the file, the registry value is kept and the mismatch is only
            // reported.
            if (mensajeRegistro != null) iniciar = preferencias.InicioAutomatico;
            if (mensajeRegistro == null && iniciar != preferencias.InicioAutomatico)
            {
                mensajeRegistro =
                    "El registro determina el inicio real; el archivo no coincide. No se modifica ninguno al leer.";
            }
            incidenciaRegistro = mensajeRegistro;
            Actual = new PreferenciasWpf(iniciar, preferencias.Notificaciones, preferencias.Tema);
            // With no messages the joined text trims to an empty string, not null.
            Incidencia = string.Join(" ", new[] { mensajeArchivo, mensajeRegistro }).Trim();
        }

        internal bool Notificar(bool valor)
        {
            return Guardar(new PreferenciasWpf(Actual.InicioAutomatico, valor, Actual.Tema));
        }

        internal bool SeleccionarTema(string tema)
        {
            return Guardar(new PreferenciasWpf(Actual.InicioAutomatico, Actual.Notificaciones, tema));
        }

        /// <summary>
        /// The new set is adopted only after the write succeeds; on failure Actual keeps the
        /// previous values.
        /// </summary>
        private bool Guardar(PreferenciasWpf nueva)
        {
            if (!ArchivoLegible)
            {
                Incidencia =
                    "No se sobrescribe el archivo de preferencias de Renvedor dañado o incompatible. Corríjalo y vuelva a abrir Renvedor.";
                return false;
            }
            try
            {
                archivo.Guardar(nueva);
                Actual = nueva;
                Incidencia = incidenciaRegistro;
                return true;
            }
            catch (Exception error) when (EsFallo(error))
            {
                Incidencia = "No se guardaron las preferencias de Renvedor. Se conserva el valor anterior.";
                return false;
            }
        }

        /// <summary>
        /// Changes the registry first and the file second. If only the file write fails, Actual
        /// already holds the new value, because the registry decides startup.
        /// </summary>
        internal bool Iniciar(bool valor)
        {
            if (!ArchivoLegible)
            {
                Incidencia =
                    "No se cambia el inicio mientras el archivo de preferencias de Renvedor no pueda leerse. Corríjalo y vuelva a abrir Renvedor.";
                return false;
            }
            try
            {
                inicio.Establecer(valor);
                incidenciaRegistro = null;
                Actual = new PreferenciasWpf(valor, Actual.Notificaciones, Actual.Tema);
                try
                {
                    archivo.Guardar(Actual);
                    Incidencia = null;
                    return true;
                }
                catch (Exception error) when (EsFallo(error))
                {
                    Incidencia =
                        "El registro de inicio de Renvedor sí cambió; no pudo guardarse gui.json. Run conserva la autoridad. No es una transacción.";
                    return false;
                }
            }
            catch (Exception error) when (EsFallo(error))
            {
                // When the registry write fails, the real state is read back so Actual reflects
                // it; if that query also fails, Actual stays as it was.
                try
                {
                    string mensajeConsulta;
                    bool real = inicio.Consultar(out mensajeConsulta);
                    Actual = new PreferenciasWpf(real, Actual.Notificaciones, Actual.Tema);
                }
                catch (Exception errorConsulta) when (EsFallo(errorConsulta))
                {
                }
                incidenciaRegistro =
                    "No se pudo confirmar el cambio de inicio de Renvedor en el registro. Revise el estado real antes de repetir.";
                Incidencia = incidenciaRegistro;
                return false;
            }
        }

        /// <summary>
        /// Only these exception types become reported failures; any other exception propagates to
        /// the caller.
        /// </summary>
        private static bool EsFallo(Exception error)
        {
            return error is IOException || error is InvalidDataException ||
                error is UnauthorizedAccessException || error is SecurityException ||
                error is ArgumentException;
        }
    }
}
