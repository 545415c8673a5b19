/*
 * Keeps a snapshot of one client's DDNS concession catalog and turns an SDK concession into one
 * JSON row. Each snapshot is built from the one before it: any rows, identifiers, signature or
 * timing left null are carried over from `anterior`. `Proyectar` flattens a concession into nested
 * dictionaries, adds a fixed default `local` block, serializes them and enforces a size cap.
 * `Estado` and `Recortar` shape the nested state and diagnostic text for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Jalnevex.SDK;

namespace Renvedor.IntegracionSdk
{
 public sealed class CatalogoDdns
 {
  public Guid Generacion { get; }
  public Guid Cliente { get; }
  public string Version { get; }
  public DateTimeOffset? ConsultaUtc { get; }
  public DateTimeOffset? CorrectaUtc { get; }
  public TimeSpan? CorrectaEn { get; }
  public string Codigo { get; }
  public bool Vigente { get; }
  public bool Disponible => Version != null;
  public IReadOnlyList<string> FilasJson { get; }
  public IReadOnlyList<string> Identificadores { get; }
  internal string Firma { get; }
  internal CatalogoDdns(Guid generacion,Guid cliente,CatalogoDdns anterior,DateTimeOffset? consulta,string codigo,bool vigente,
   IReadOnlyList<string> filas=null,string firma=null,DateTimeOffset? correcta=null,TimeSpan? instante=null,IReadOnlyList<string> identificadores=null)
  {
   Generacion=generacion;
   Cliente=cliente;
   ConsultaUtc=consulta;
   Codigo=codigo;
   Vigente=vigente;
   // With no new rows and no previous snapshot, this falls back to an empty read-only list, so it
   // is never null.
   FilasJson=filas??anterior?.FilasJson??new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[0]);
   Identificadores=identificadores??anterior?.Identificadores??new System.Collections.ObjectModel.ReadOnlyCollection<string>(new string[0]);
   Firma=firma??anterior?.Firma;
   // A new version GUID is issued only when rows are supplied and their signature differs from the
   // previous one. Re-sending rows with the same signature keeps the old version.
   Version=filas!=null&&firma!=anterior?.Firma?Guid.NewGuid().ToString("D"):anterior?.Version;
   CorrectaUtc=correcta??anterior?.CorrectaUtc;
   CorrectaEn=instante??anterior?.CorrectaEn;
  }
  internal static string Proyectar(DdnsConcession concesion)
  {
   var remoto=new Dictionary<string,object>{
    ["version"]=concesion.Version,
    ["registro"]=new Dictionary<string,object>{["nombre"]=concesion.Record.Name,["tipo"]=concesion.Record.Type},
    ["modos"]=concesion.Capabilities.Modes.ToArray(),
    ["decision"]=concesion.Decision,
    ["modo"]=concesion.Mode,
    ["condicion"]=concesion.Condition,
    ["deseado"]=Estado(concesion.DesiredState),
    ["publicado"]=Estado(concesion.PublishedState),
    ["progreso"]=new Dictionary<string,object>{["hito"]=concesion.Progress.Milestone,["terminal"]=concesion.Progress.Terminal},
    ["intentos"]=new Dictionary<string,object>{["consumidos"]=concesion.Attempts.Used,["restantes"]=concesion.Attempts.Remaining},
    ["diagnostico"]=Recortar(concesion.Diagnostic),
    ["timestamps"]=new Dictionary<string,object>{
     ["concesionCreadaEnUtc"]=concesion.Timestamps.CreatedAtUtc,["actualizadaEnUtc"]=concesion.Timestamps.UpdatedAtUtc,
     ["intencionAceptadaEnUtc"]=concesion.Timestamps.IntentionAcceptedAtUtc,["contenidoPersistidoEnUtc"]=concesion.Timestamps.ContentPersistedAtUtc,
     ["contenidoPublicadoEnUtc"]=concesion.Timestamps.ContentPublishedAtUtc,["terminadaEnUtc"]=concesion.Timestamps.CompletedAtUtc}
   };
   var canonico=new Dictionary<string,object>{
    ["concesion_id"]=concesion.Id,
    ["remoto"]=remoto,
    ["local"]=new Dictionary<string,object>{["configurada"]=false,
     ["estado"]=concesion.Record.Type=="A"||concesion.Record.Type=="AAAA"?"pendiente_configuracion":"fuera_de_alcance",
     ["modo"]=null,["fuente"]=null,["revision_politica"]=null,["codigo"]=null,["necesita_reconfirmar"]=false}
   };
   // The serializer's own limit is set well above the cap below, so an oversized row reaches the
   // explicit `ddns_limite_catalogo` error.
   var serializador=new JavaScriptSerializer{MaxJsonLength=8*1024*1024};
   var filas=serializador.Serialize(canonico);
   // The cap counts UTF-8 bytes, not chars, so each non-ASCII character uses two to four bytes of
   // it.
   if(Encoding.UTF8.GetByteCount(filas)>240000)throw new ErrorCatalogoDdns("ddns_limite_catalogo");
   return filas;
  }
  static object Estado(DdnsState estado)
  {
   if(estado==null)return null;
   var valor=estado.Value==null?null:new Dictionary<string,object>{["direccionIpv4"]=estado.Value.Ipv4,["direccionIpv6"]=estado.Value.Ipv6,["destino"]=estado.Value.Target,["prioridad"]=estado.Value.Priority};
   return new Dictionary<string,object>{["tipo"]=estado.Type,["modo"]=estado.Mode,["valor"]=valor};
  }
  static string Recortar(string texto)
  {
   if(texto==null)return null;
   int n=0,escalares=0;
   // Counts Unicode scalars and never splits a valid surrogate pair. With a limit of 2, "a😀b"
   // gives n=3 and returns "a😀".
   while(n<texto.Length&&escalares++<LimitesDdns.Detalle){if(char.IsHighSurrogate(texto[n])&&n+1<texto.Length&&char.IsLowSurrogate(texto[n+1]))n++;n++;}
   return texto.Substring(0,n);
  }
 }
 /// <summary>
 /// The code string carried here is the only detail this exception gives the caller.
 /// </summary>
 internal sealed class ErrorCatalogoDdns:Exception
 {
  internal string Codigo { get; }
  internal ErrorCatalogoDdns(string codigo){Codigo=codigo;}
 }
}
