/*
 * Supplies members' photos to a painted control without blocking it. Obtener answers at once from
 * an in-memory cache of thumbnails; on a miss it queues the member and returns null, and a single
 * background worker reads the bytes through the given reader, decodes them, shrinks them to the
 * thumbnail size and hands the result back on the owner's UI thread, raising Cargada so the owner
 * repaints. The cache keeps the most recently used thumbnails up to its capacity. CancelarPendientes
 * drops the queue and discards whatever is still loading; Olvidar drops one member so the next
 * request reads the photo again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalvolin.Views;

/// <summary>
/// Fotos de los socios para las vistas que las pintan (fichas, control de accesos): miniaturas en
/// memoria, leídas en segundo plano, de una en una, y entregadas en el hilo de la ventana.
/// </summary>
public sealed class FotosSocios : IDisposable
{
    private readonly Control _dueno;
    private readonly Func<int, byte[]> _leer;
    private readonly Size _tamano;
    private readonly int _capacidad;

    // Solo se tocan en el hilo de la ventana.
    private readonly Dictionary<int, LinkedListNode<(int Id, Bitmap Foto)>> _cache = new();
    private readonly LinkedList<(int Id, Bitmap Foto)> _usadas = new();   // la primera, la más reciente
    private readonly HashSet<int> _sinFoto = new();                         // leídas y sin imagen válida

    // Compartidos con el hilo de carga: siempre bajo el cerrojo.
    private readonly object _cerrojo = new();
    private readonly LinkedList<int> _cola = new();
    private readonly HashSet<int> _pedidas = new();
    private bool _trabajando;
    private int _generacion;
    private volatile bool _liberado;

    /// <summary>Se dispara (en el hilo de la ventana) cuando la foto de un socio queda lista.</summary>
    public event Action<int> Cargada;

    /// <param name="dueno">Control en cuyo hilo se entregan las fotos.</param>
    /// <param name="leer">Lee la foto guardada de un socio (null si no tiene).</param>
    /// <param name="tamano">Tamaño máximo de la miniatura; se conserva la proporción.</param>
    /// <param name="capacidad">Miniaturas que se guardan como mucho.</param>
    public FotosSocios(Control dueno, Func<int, byte[]> leer, Size tamano, int capacidad)
    {
        _dueno = dueno ?? throw new ArgumentNullException(nameof(dueno));
        _leer = leer ?? throw new ArgumentNullException(nameof(leer));
        _tamano = tamano;
        _capacidad = Math.Max(1, capacidad);
    }

    /// <summary>
    /// La miniatura del socio si ya está cargada; si no, la pide y devuelve null (llegará con
    /// <see cref="Cargada"/>). Sin foto (<paramref name="tieneFoto"/> falso) no se lee nada.
    /// </summary>
    public Bitmap Obtener(int clienteId, bool tieneFoto)
    {
        if (_liberado || !tieneFoto) return null;
        if (_cache.TryGetValue(clienteId, out var nodo))
        {
            _usadas.Remove(nodo);
            _usadas.AddFirst(nodo);
            return nodo.Value.Foto;
        }
        if (_sinFoto.Contains(clienteId)) return null;
        Pedir(clienteId);
        return null;
    }

    /// <summary>Quita la foto de un socio de la memoria para que se vuelva a leer.</summary>
    public void Olvidar(int clienteId)
    {
        _sinFoto.Remove(clienteId);
        if (_cache.TryGetValue(clienteId, out var nodo))
        {
            _cache.Remove(clienteId);
            _usadas.Remove(nodo);
            nodo.Value.Foto.Dispose();
        }
        lock (_cerrojo)
        {
            _cola.Remove(clienteId);
            _pedidas.Remove(clienteId);
        }
    }

    /// <summary>Descarta lo que queda por leer; lo que esté leyéndose ahora no se entrega.</summary>
    public void CancelarPendientes()
    {
        lock (_cerrojo)
        {
            _cola.Clear();
            _pedidas.Clear();
            _generacion++;
        }
    }

    public void Dispose()
    {
        if (_liberado) return;
        _liberado = true;
        CancelarPendientes();
        Cargada = null;
        foreach (var (_, foto) in _usadas) foto.Dispose();
        _usadas.Clear();
        _cache.Clear();
        _sinFoto.Clear();
    }

    /// <summary>
    /// La imagen guardada como Bitmap independiente del flujo de bytes, o null si no hay datos.
    /// Lanza excepción si los bytes no son una imagen.
    /// </summary>
    public static Bitmap Cargar(byte[] datos)
    {
        if (datos == null || datos.Length == 0) return null;
        using (var ms = new MemoryStream(datos))
        using (var imagen = Image.FromStream(ms))
        {
            return new Bitmap(imagen);
        }
    }

    private void Pedir(int clienteId)
    {
        lock (_cerrojo)
        {
            if (!_pedidas.Add(clienteId)) return;
            _cola.AddLast(clienteId);
            if (_trabajando) return;
            _trabajando = true;
        }
        Task.Run(Trabajar);
    }

    /// <summary>Hilo de carga: va sacando socios de la cola hasta vaciarla.</summary>
    private void Trabajar()
    {
        while (true)
        {
            int id, generacion;
            lock (_cerrojo)
            {
                if (_liberado || _cola.Count == 0)
                {
                    _trabajando = false;
                    return;
                }
                id = _cola.First.Value;
                _cola.RemoveFirst();
                generacion = _generacion;
            }

            Bitmap miniatura = null;
            try
            {
                using (var original = Cargar(_leer(id)))
                    miniatura = original == null ? null : Miniatura(original, _tamano);
            }
            catch (Exception)
            {
                // Una foto ilegible cuenta como «sin foto»: se pintan las iniciales.
                miniatura = null;
            }
            Entregar(id, generacion, miniatura);
        }
    }

    private void Entregar(int id, int generacion, Bitmap miniatura)
    {
        try
        {
            if (_dueno.IsDisposed || !_dueno.IsHandleCreated) throw new InvalidOperationException();
            _dueno.BeginInvoke(new Action(() => Recibir(id, generacion, miniatura)));
        }
        catch (InvalidOperationException)
        {
            // La ventana aún no tiene identificador o ya se cerró: se volverá a pedir al pintar.
            miniatura?.Dispose();
            lock (_cerrojo) _pedidas.Remove(id);
        }
    }

    /// <summary>En el hilo de la ventana: guarda la miniatura y avisa.</summary>
    private void Recibir(int id, int generacion, Bitmap miniatura)
    {
        bool vigente;
        lock (_cerrojo)
        {
            vigente = generacion == _generacion && _pedidas.Remove(id);
        }
        if (_liberado || !vigente)
        {
            miniatura?.Dispose();
            return;
        }
        if (miniatura == null)
        {
            _sinFoto.Add(id);
            return;
        }

        if (_cache.TryGetValue(id, out var anterior))
        {
            _usadas.Remove(anterior);
            anterior.Value.Foto.Dispose();
        }
        _cache[id] = _usadas.AddFirst((id, miniatura));
        // Se descartan las menos usadas por encima de la capacidad.
        while (_usadas.Count > _capacidad)
        {
            var ultima = _usadas.Last;
            _usadas.RemoveLast();
            _cache.Remove(ultima.Value.Id);
            ultima.Value.Foto.Dispose();
        }
        Cargada?.Invoke(id);
    }

    /// <summary>Copia reducida para que quepa en <paramref name="maximo"/> sin deformarla (nunca se amplía).</summary>
    private static Bitmap Miniatura(Image original, Size maximo)
    {
        double escala = Math.Min(1.0, Math.Min((double)maximo.Width / original.Width, (double)maximo.Height / original.Height));
        int ancho = Math.Max(1, (int)Math.Round(original.Width * escala));
        int alto = Math.Max(1, (int)Math.Round(original.Height * escala));
        var bmp = new Bitmap(ancho, alto);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(original, new Rectangle(0, 0, ancho, alto));
        }
        return bmp;
    }
}
