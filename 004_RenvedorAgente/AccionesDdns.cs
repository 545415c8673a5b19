/*
 * Parses a request body into a batch of DDNS policy patches, checks every patch against the
 * current DDNS catalog, and only then asks the configuration coordinator to prepare the batch.
 * Shape errors throw a bare ArgumentException. Policy errors throw ErrorConfiguracion with a code
 * and, where one applies, the field name. The public Validar reruns the same catalog checks on a
 * request that was already prepared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Renvedor.Comunicacion;
using Renvedor.Persistencia;
using Sdk = Renvedor.IntegracionSdk;
namespace Renvedor.Mutaciones
{
    // Servicio de aplicación sin sockets: valida contra datos propiedad del SDK y delega al coordinador.
    public sealed class AccionesDdns
    {
        /// <summary>
        /// consultar and coordinador are required. validarFuente may be null; then a patch that
        /// carries an address source is rejected during validation, not at construction.
        /// </summary>
        private readonly CoordinadorConfiguracion coordinador; private readonly Func<Sdk.CatalogoDdns> consultar; private readonly Action<ParchePoliticaDdns> validarFuente;
        public AccionesDdns(CoordinadorConfiguracion coordinador, Func<Sdk.CatalogoDdns> consultar, Action<ParchePoliticaDdns> validarFuente)
        { this.coordinador = coordinador ?? throw new ArgumentNullException(nameof(coordinador)); this.consultar = consultar ?? throw new ArgumentNullException(nameof(consultar)); this.validarFuente = validarFuente; }
        public SolicitudConfiguracionDdns Preparar(Guid solicitud, Guid epoca, long revision, Dictionary<string,object> cuerpo)
        {
            // The body must hold exactly the key "concesiones", and its value must be a list of 1
            // to 200 entries, so an empty list or one of 201 entries fails with
            // configuracion_invalida.
            Exactas(cuerpo, "concesiones"); if (!(cuerpo["concesiones"] is System.Collections.IList arr) || arr.Count<1 || arr.Count>200) throw new ErrorConfiguracion("configuracion_invalida","Se requiere un lote de1 a200 concesiones.","concesiones");
            var lote = new List<ParchePoliticaDdns>();
            foreach(var o in arr)
            {
                // reconfirmar is optional and defaults to false, but when present it must be a
                // real boolean; the string "true" throws.
                var c=Objeto(o); var recon=false; if(c.TryGetValue("reconfirmar", out var rr)) { if(!(rr is bool b)) throw new ArgumentException(); recon=b; }
                // Exactas fixes the key set, so every entry must carry fuente, even with a null
                // value, and any extra key rejects the entry.
                if (c.ContainsKey("reconfirmar")) Exactas(c,"concesion_id","version_remota","modo","fuente","reconfirmar"); else Exactas(c,"concesion_id","version_remota","modo","fuente");
                var modo=Texto(c["modo"]); FuentePoliticaDdns fuente=null;
                // seleccion must be present and must be a string. direccion is required only when
                // seleccion is "direccion_fijada" and is forbidden otherwise, so the two key sets
                // differ by that one key.
                if(c["fuente"]!=null){ var f=Objeto(c["fuente"]); var sel=f.ContainsKey("seleccion")?Texto(f["seleccion"]):null; if(sel=="direccion_fijada") Exactas(f,"nic_guid","familia","seleccion","direccion"); else Exactas(f,"nic_guid","familia","seleccion"); fuente=new FuentePoliticaDdns(FormatoDdns.Identificador(Texto(f["nic_guid"]),false),Texto(f["familia"]),sel,sel=="direccion_fijada"?Texto(f["direccion"]):null); }
                lote.Add(new ParchePoliticaDdns(Texto(c["concesion_id"]),Texto(c["version_remota"]),modo,fuente,recon));
            }
            Validar(lote); return coordinador.PrepararDdns(solicitud,epoca,revision,lote);
        }
        public void Validar(SolicitudConfiguracionDdns solicitud) => Validar(solicitud.Parches);
        public static object Resumen(SolicitudConfiguracionDdns solicitud) => new Dictionary<string,object>{{"kind","ApplyDdnsConfiguration"},{"expectedEpoch",solicitud.Epoca.ToString("D")},{"expectedRevision",solicitud.Revision.ToString(CultureInfo.InvariantCulture)},{"generation",solicitud.Generacion.ToString("D")},{"concesiones",solicitud.Parches.Select(p=>(object)p.Proyectar()).ToArray()},{"impact",solicitud.Impacto()},{"notice","Se guardará configuración DDNS local; el trabajador podrá actuar después. Reconfirmar puede abandonar incertidumbre local sin revertir DNS remoto."}};
        private void Validar(IEnumerable<ParchePoliticaDdns> parches)
        {
            // The catalog snapshot must exist, be current and match the coordinator's buffer
            // generation, so a snapshot marked current but from another generation is refused.
            var cat=consultar(); var est=coordinador.ConsultarConfiguracion(); if(cat==null||!cat.Vigente||cat.Generacion!=est.GeneracionBuffer) throw new ErrorConfiguracion("ddns_catalogo_no_vigente","Se requiere una fotografía DDNS completa vigente.");
            var objetivos=parches.ToList(); var ids=new HashSet<string>(objetivos.Select(p=>p.Concesion),StringComparer.Ordinal); var autoridad=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal);
            // Each catalog row is a JSON string read with JsonEstricto. Only rows for requested
            // concessions keep their "remoto" object, and a repeated row for a requested id makes
            // Dictionary.Add throw.
            foreach(var r in cat.FilasJson){ var f=Objeto(Comunicacion.JsonEstricto.Leer(System.Text.Encoding.UTF8.GetBytes(r))); var id=(string)f["concesion_id"]; if(ids.Contains(id)) autoridad.Add(id,Objeto(f["remoto"])); }
            // The checks for each patch run in this order: the concession is in the catalog, its
            // remote version equals the patch's, the record type is A or AAAA, the mode is
            // allowed, and the record is operable. A source must match the record family (A with
            // ipv4, AAAA with ipv6) before validarFuente sees it.
            foreach(var p in objetivos){ if(!autoridad.TryGetValue(p.Concesion,out var a)) throw new ErrorConfiguracion("ddns_sin_autoridad","La concesión no está disponible en el catálogo vigente.","concesion_id"); if(!Equals(a["version"],p.VersionRemota)) throw new ErrorConfiguracion("ddns_version_remota_conflictiva","Cambió la versión remota; recargue la concesión.","version_remota"); var tipo=(string)Objeto(a["registro"])["tipo"]; if(tipo!="A"&&tipo!="AAAA") throw new ErrorConfiguracion("ddns_fuera_de_alcance","Este tipo de registro no se configura en la primera versión.","concesion_id"); if(!((System.Collections.IList)a["modos"]).Cast<object>().Any(m=>Equals(m,p.Modo))) throw new ErrorConfiguracion("ddns_modo_no_admitido","La concesión no permite ese modo.","modo"); if(Equals(a["condicion"],"registro_no_operable")) throw new ErrorConfiguracion("ddns_registro_no_operable","El registro remoto no es operable.","concesion_id"); if(p.Fuente!=null){ if(p.Fuente.Familia!=(tipo=="A"?"ipv4":"ipv6")) throw new ErrorConfiguracion("ddns_familia_incompatible","La fuente no coincide con la familia del registro.","fuente.familia"); if(validarFuente==null) throw new ErrorConfiguracion("ddns_fuente_no_disponible","La fuente de direcciones todavía no está disponible.","fuente"); validarFuente(p); } }
        }
        private static Dictionary<string,object> Objeto(object valor){ if(!(valor is Dictionary<string,object> r)) throw new ArgumentException(); return r; }
        private static string Texto(object valor){ if(!(valor is string r)) throw new ArgumentException(); return r; }
        /// <summary>
        /// Succeeds only when the dictionary has exactly the given keys, meaning the same count and
        /// every name present; keys {a,b,x} checked against ("a","b") fail on the count.
        /// </summary>
        private static void Exactas(Dictionary<string,object> campos, params string[] nombres){ if(campos.Count!=nombres.Length||nombres.Any(n=>!campos.ContainsKey(n))) throw new ArgumentException(); }
    }
}
