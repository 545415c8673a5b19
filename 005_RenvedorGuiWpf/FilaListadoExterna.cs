/*
 * Wraps one raw record dictionary as a list row and derives its name, state and description from
 * the nested "definicion" entries.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Renvedor.InterfazWpf;
internal sealed class FilaListadoExterna {
  internal Dictionary<string, object?> Datos = null!;
  private Dictionary<string, object?> Definicion => (Dictionary<string, object?>)Datos["definicion"]!;
  internal string Id => (string)Datos["id"]!;
  /// <summary>
  /// Equals(x, true) treats a missing value, null or non-boolean as false, so such rows show as
  /// "Pendiente".
  /// </summary>
  public bool Aprobada => Equals(Datos["aprobada"], true);
  public string Nombre => Definicion["categoria"] + " / " + Definicion["clave"];
  public string Estado => !Aprobada ? "Pendiente" : "Aprobada";
  public string Descripcion => Definicion["tipo"] + " · " + (Definicion["tag"] ?? "Sin etiqueta") + (Aprobada&&!Equals(Definicion["habilitada"],true)?" · Envío desactivado":"");
}
