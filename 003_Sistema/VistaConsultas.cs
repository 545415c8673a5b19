using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Renvedor.Comunicacion
{
    public sealed class FilaConsulta
    {
        private readonly byte[] datos;
        public string Orden { get; }
        /// <summary>
        /// The data is serialized once and parsed back at once, so input JsonEstricto rejects fails
        /// here rather than in Proyectar.
        /// </summary>
        public FilaConsulta(string orden,IDictionary<string,object> datos)
        { if(string.IsNullOrEmpty(orden)) throw new ArgumentException("La fila necesita identidad."); Orden=orden; this.datos=JsonEstricto.Escribir(datos); JsonEstricto.Leer(this.datos); }
        internal object Proyectar() { return JsonEstricto.Leer(datos); }
    }

    public sealed class VistaConsultas
    {
        /// <summary>
        /// Kept as bytes; Estado and Configuracion parse them again on every call.
        /// </summary>
        private readonly byte[] estado,configuracion;
        public Guid Instancia { get; }
        public string Epoca { get; }
        public string Revision { get; }
        public string Inventario { get; }
        internal IReadOnlyList<FilaConsulta> Filas { get; }
        public string ErrorConfiguracion { get; }
        public VistaDdnsConsulta Ddns { get; }
        public VistaFuentesDdns FuentesDdns { get; }
        internal Func<string,string,string,object> LecturasRecientes { get; }
        internal Func<string,string,string,object> LecturasSenal { get; }
        /// <summary>
        /// Only inventario must be non-null; configuracion may be null, which makes Configuracion
        /// throw.
        /// </summary>
        public VistaConsultas(Guid instancia,string epoca,string revision,string inventario,IDictionary<string,object> estado,IDictionary<string,object> configuracion,IEnumerable<FilaConsulta> filas,string errorConfiguracion=null,VistaDdnsConsulta ddns=null,VistaFuentesDdns fuentesDdns=null,Func<string,string,string,object> lecturasRecientes=null,Func<string,string,string,object> lecturasSenal=null)
        { Ddns=ddns; FuentesDdns=fuentesDdns; LecturasRecientes=lecturasRecientes; LecturasSenal=lecturasSenal; Instancia=instancia; Epoca=epoca; Revision=revision; Inventario=inventario??throw new ArgumentNullException("inventario"); this.estado=JsonEstricto.Escribir(estado); JsonEstricto.Leer(this.estado); this.configuracion=configuracion==null?null:JsonEstricto.Escribir(configuracion); if(this.configuracion!=null)JsonEstricto.Leer(this.configuracion);
          // Rows are ordered by Orden with ordinal comparison, and two rows with equal Orden
          // throw.
          var copia=filas.OrderBy(f=>f.Orden,StringComparer.Ordinal).ToList(); if(copia.Select(f=>f.Orden).Distinct(StringComparer.Ordinal).Count()!=copia.Count) throw new ArgumentException("Inventario duplicado."); Filas=new ReadOnlyCollection<FilaConsulta>(copia); ErrorConfiguracion=errorConfiguracion;}
        internal object Estado() { return JsonEstricto.Leer(estado); }
        /// <summary>
        /// The error code falls back to "base_inaccesible" when no ErrorConfiguracion was given.
        /// </summary>
        internal object Configuracion() { if (configuracion == null) throw new ErrorProtocolo(ErrorConfiguracion ?? "base_inaccesible", "La configuración local no está disponible."); return JsonEstricto.Leer(configuracion); }
    }
}
