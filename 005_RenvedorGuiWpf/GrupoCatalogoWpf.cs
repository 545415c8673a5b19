using System.ComponentModel;
using Wpf.Ui.Controls;

namespace Renvedor.InterfazWpf;

/// <summary>Grupo del catálogo (familia, disponibilidad o recurso). La página comparte una instancia por
/// identidad entre consultas, de modo que el desplegado que elige el usuario se conserva.</summary>
internal sealed class GrupoCatalogoWpf : INotifyPropertyChanged
{
    private bool abierto;

    public string Identidad { get; }
    public string Nombre { get; private set; }
    public SymbolRegular Icono { get; private set; }
    public bool EsFamilia { get; }
    public bool EsRecurso { get; }
    public int Orden { get; private set; }
    public string Descripcion { get; private set; }
    public string Resumen { get; private set; } = "";
    public event PropertyChangedEventHandler? PropertyChanged;

    public bool Abierto
    {
        get => abierto;
        set
        {
            // No event when the value is unchanged.
            if (abierto == value) return;
            abierto = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Abierto)));
        }
    }

    internal GrupoCatalogoWpf(string id, string nombre, SymbolRegular icono, bool familia, bool recurso, bool abierto, int orden, string descripcion)
    {
        Identidad = id;
        Nombre = nombre;
        Icono = icono;
        EsFamilia = familia;
        EsRecurso = recurso;
        // Set through the field so that construction raises no event.
        this.abierto = abierto;
        Orden = orden;
        Descripcion = descripcion;
    }

    /// <summary>Toma nombre, icono, orden y descripción de la consulta nueva; el desplegado es del usuario.</summary>
    internal void Actualizar(GrupoCatalogoWpf otro)
    {
        // Abierto is deliberately not copied, so a refresh never reopens or closes a group the
        // user toggled.
        Nombre = otro.Nombre;
        Icono = otro.Icono;
        Orden = otro.Orden;
        Descripcion = otro.Descripcion;
        // An empty property name tells WPF that every property changed, covering all four fields
        // in one event.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    internal void EstablecerResumen(string resumen)
    {
        // Summaries are recomputed on every query; unchanged text raises nothing.
        if (Resumen == resumen) return;
        Resumen = resumen;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Resumen)));
    }

    public override string ToString() => Nombre;
}
