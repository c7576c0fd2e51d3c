/*
 * Stand-in for QuestPDF (not used here: its licence is paid for larger companies), laying out through
 * PDFsharp. This file is the element tree behind the fluent calls. Every element is first measured
 * against the space left (Medir) and then drawn (Dibujar); columns, tables and text keep track of what
 * they have already drawn, so what does not fit continues on the next page. Whatever does not fit even
 * on an empty page is drawn anyway so the document always advances. Units are PDF points, y downwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuestPDF.Infrastructure;

namespace QuestPDF.Maquetacion
{
    /// <summary>
    /// Lays out QuestPDF-style content as a tree of elements, each sized by Medir into a Plan that
    /// says whether all, part or none of it fits, then placed by Dibujar on the canvas in Contexto.
    /// Texto, Columna and Tabla keep a cursor of what is already drawn, so a later page resumes
    /// there; atomic elements draw once and set a flag; Reiniciar clears both. Unlike QuestPDF,
    /// which stops with a layout exception when content cannot fit even on an empty page, this stub
    /// draws such content into whatever space is left.
    /// </summary>
    internal enum Estado { Completo, Parcial, NoCabe }

    /// <summary>Resultado de medir: el tamaño que ocupará lo que cabe y si cabe todo, una parte o nada.</summary>
    internal readonly struct Plan
    {
        public readonly float Ancho, Alto;
        public readonly Estado Estado;
        public Plan(float ancho, float alto, Estado estado) { Ancho = ancho; Alto = alto; Estado = estado; }
        public static readonly Plan NoCabe = new(0, 0, Estado.NoCabe);
    }

    /// <summary>Estado de la pasada: dónde se dibuja, qué página es y el estilo por defecto de la página.</summary>
    internal sealed class Contexto
    {
        public ILienzo Lienzo = LienzoNulo.Instancia;
        public int Pagina, TotalPaginas;
        public TextStyle Estilo = new();
    }

    internal abstract class Elemento
    {
        /// <summary>Margen para comparar medidas en coma flotante (sumas de alturas que igualan la página).</summary>
        protected const float Eps = 0.01f;

        public abstract Plan Medir(Contexto c, float ancho, float alto);
        public abstract void Dibujar(Contexto c, float x, float y, float ancho, float alto);
        public abstract bool Terminado { get; }
        public abstract void Reiniciar();
    }

    /// <summary>Hueco sin contenido: no ocupa nada.</summary>
    internal sealed class Vacio : Elemento
    {
        bool hecho;
        public override Plan Medir(Contexto c, float ancho, float alto) => new(0, 0, Estado.Completo);
        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto) => hecho = true;
        public override bool Terminado => hecho;
        public override void Reiniciar() => hecho = false;
    }

    /// <summary>Hueco donde la API fluida coloca un hijo; por sí mismo no cambia nada.</summary>
    internal class Contenedor : Elemento, IContainer
    {
        public Elemento Hijo = new Vacio();
        public override Plan Medir(Contexto c, float ancho, float alto) => Hijo.Medir(c, ancho, alto);
        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto) => Hijo.Dibujar(c, x, y, ancho, alto);
        public override bool Terminado => Hijo.Terminado;
        public override void Reiniciar() => Hijo.Reiniciar();
    }

    internal sealed class Relleno : Contenedor
    {
        public float Izq, Arr, Der, Aba;

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            float w = ancho - Izq - Der, h = alto - Arr - Aba;
            if (w < -Eps || h < -Eps) return Plan.NoCabe;
            var p = Hijo.Medir(c, Math.Max(0, w), Math.Max(0, h));
            return p.Estado == Estado.NoCabe ? p : new Plan(p.Ancho + Izq + Der, p.Alto + Arr + Aba, p.Estado);
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
            => Hijo.Dibujar(c, x + Izq, y + Arr, Math.Max(0, ancho - Izq - Der), Math.Max(0, alto - Arr - Aba));
    }

    /// <summary>Borde centrado en el contorno; no ocupa espacio (como en QuestPDF).</summary>
    internal sealed class Borde : Contenedor
    {
        public float Izq, Arr, Der, Aba;
        public string Color = "#000000";

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            Hijo.Dibujar(c, x, y, ancho, alto);
            var l = c.Lienzo;
            if (Arr > 0) l.Rectangulo(x - Izq / 2, y - Arr / 2, ancho + (Izq + Der) / 2, Arr, Color);
            if (Aba > 0) l.Rectangulo(x - Izq / 2, y + alto - Aba / 2, ancho + (Izq + Der) / 2, Aba, Color);
            if (Izq > 0) l.Rectangulo(x - Izq / 2, y - Arr / 2, Izq, alto + (Arr + Aba) / 2, Color);
            if (Der > 0) l.Rectangulo(x + ancho - Der / 2, y - Arr / 2, Der, alto + (Arr + Aba) / 2, Color);
        }
    }

    internal sealed class Fondo : Contenedor
    {
        public string Color;

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            c.Lienzo.Rectangulo(x, y, ancho, alto, Color);
            Hijo.Dibujar(c, x, y, ancho, alto);
        }
    }

    /// <summary>
    /// Width/Height (mínimo y máximo iguales), MaxWidth y MaxHeight. Una caja de alto acotado se dibuja
    /// entera en una página con su alto: lo que no quepa dentro se queda fuera (carnés, etiquetas).
    /// </summary>
    internal sealed class Restriccion : Contenedor
    {
        public float MinAncho, MaxAncho = float.PositiveInfinity, MinAlto, MaxAlto = float.PositiveInfinity;
        bool hecho;

        bool AltoAcotado => !float.IsPositiveInfinity(MaxAlto);

        public override bool Terminado => AltoAcotado ? hecho : Hijo.Terminado;
        public override void Reiniciar() { hecho = false; Hijo.Reiniciar(); }

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            if (MinAncho > ancho + Eps || MinAlto > alto + Eps) return Plan.NoCabe;
            var p = Hijo.Medir(c, Math.Min(ancho, MaxAncho), Math.Min(alto, MaxAlto));
            float w = Math.Min(Math.Min(Math.Max(p.Ancho, MinAncho), MaxAncho), ancho);
            if (p.Estado == Estado.Completo || !AltoAcotado)
                return p.Estado == Estado.NoCabe ? p : new Plan(w, Math.Min(Math.Max(p.Alto, MinAlto), MaxAlto), p.Estado);
            // Contenido más alto que la caja: si la caja cabe, ocupa su alto máximo; si no, pasa entera a otra página.
            return MaxAlto <= alto + Eps ? new Plan(w, MaxAlto, Estado.Completo) : Plan.NoCabe;
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            Hijo.Dibujar(c, x, y, Math.Min(ancho, MaxAncho), Math.Min(alto, MaxAlto));
            hecho = true;
        }
    }

    /// <summary>Alineación en un eje (0 inicio, 0,5 centro, 1 final); el otro eje conserva todo el espacio.</summary>
    internal sealed class Alineacion : Contenedor
    {
        public float? Horizontal, Vertical;

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            var p = Hijo.Medir(c, ancho, alto);
            float w = ancho, h = alto;
            if (p.Estado != Estado.NoCabe)
            {
                if (Horizontal.HasValue) w = Math.Min(p.Ancho, ancho);
                if (Vertical.HasValue) h = Math.Min(p.Alto, alto);
            }
            Hijo.Dibujar(c, x + (ancho - w) * (Horizontal ?? 0), y + (alto - h) * (Vertical ?? 0), w, h);
        }
    }

    internal sealed class Desplazamiento : Contenedor
    {
        public float X, Y;

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
            => Hijo.Dibujar(c, x + X, y + Y, ancho, alto);
    }

    /// <summary>ShowEntire: si el contenido se partiría, no cabe aquí y pasa entero a la página siguiente.</summary>
    internal sealed class Entero : Contenedor
    {
        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            var p = Hijo.Medir(c, ancho, alto);
            return p.Estado == Estado.Parcial ? Plan.NoCabe : p;
        }
    }

    /// <summary>Elemento que se dibuja de una vez (no se parte entre páginas).</summary>
    internal abstract class Atomico : Elemento
    {
        protected bool hecho;
        public override bool Terminado => hecho;
        public override void Reiniciar() => hecho = false;
    }

    internal sealed class Linea : Atomico
    {
        public float Grosor;
        public string Color = "#000000";

        public override Plan Medir(Contexto c, float ancho, float alto)
            => Grosor > alto + Eps ? Plan.NoCabe : new Plan(ancho, Grosor, Estado.Completo);

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            c.Lienzo.Rectangulo(x, y, ancho, Grosor, Color);
            hecho = true;
        }
    }

    internal sealed class Imagen : Atomico
    {
        readonly byte[] original;
        /// <summary>FitArea encaja en ancho y alto; FitWidth (por defecto) ocupa todo el ancho.</summary>
        public bool Area;
        byte[] datos;
        float proporcion;

        public Imagen(byte[] datos) => original = datos ?? Array.Empty<byte>();

        (float, float) Encajar(float ancho, float alto)
        {
            if (datos == null)
            {
                if (original.Length == 0) { datos = original; proporcion = 1; }
                else
                {
                    var (d, w, h) = Imagenes.Preparar(original);
                    datos = d;
                    proporcion = h == 0 ? 1 : w / (float)h;
                }
            }
            if (Area && alto < ancho / proporcion) return (alto * proporcion, alto);
            return (ancho, ancho / proporcion);
        }

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            var (w, h) = Encajar(ancho, alto);
            return h > alto + Eps ? Plan.NoCabe : new Plan(w, h, Estado.Completo);
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            var (w, h) = Encajar(ancho, alto);
            if (w > 0 && h > 0 && datos.Length > 0) c.Lienzo.Imagen(datos, x, y, w, h);
            hecho = true;
        }
    }

    internal enum TipoTrozo { Fijo, Pagina, TotalPaginas }

    /// <summary>Un tramo de texto con su estilo; lo que no fija se toma del estilo por defecto de la página.</summary>
    internal sealed class Trozo
    {
        public TipoTrozo Tipo;
        public string Texto = "";
        public float? Tamano, Interlineado;
        public bool Negrita, Cursiva;
        public string Color;
    }

    /// <summary>Párrafo de uno o varios tramos, partido en líneas al ancho disponible.</summary>
    internal sealed class Texto : Elemento
    {
        public readonly List<Trozo> Trozos = new();
        public int? MaxLineas;
        public string Elipsis = "";

        sealed class Pieza { public string Texto; public Fuente Fuente; public string Color; public float X, Ancho; }
        sealed class Renglon { public readonly List<Pieza> Piezas = new(); public float Ancho, Alto, Base; }

        int siguiente;
        bool hecho;
        List<Renglon> renglones = new();
        (float, int, int) claveRenglones = (-1, 0, 0);

        public override bool Terminado => hecho && siguiente >= renglones.Count;
        public override void Reiniciar() { hecho = false; siguiente = 0; }

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            var lineas = Renglones(c, ancho);
            if (siguiente >= lineas.Count) return new Plan(0, 0, Estado.Completo);
            float usado = 0, maxAncho = 0;
            int i = siguiente;
            for (; i < lineas.Count && usado + lineas[i].Alto <= alto + Eps; i++)
            {
                usado += lineas[i].Alto;
                maxAncho = Math.Max(maxAncho, lineas[i].Ancho);
            }
            if (i == siguiente) return Plan.NoCabe;
            return new Plan(maxAncho, usado, i == lineas.Count ? Estado.Completo : Estado.Parcial);
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            var lineas = Renglones(c, ancho);
            float usado = 0;
            // Al menos una línea aunque no quepa, para que el documento avance.
            while (siguiente < lineas.Count && (usado == 0 || usado + lineas[siguiente].Alto <= alto + Eps))
            {
                var r = lineas[siguiente++];
                foreach (var p in r.Piezas)
                    c.Lienzo.Texto(p.Texto, p.Fuente, p.Color, x + p.X, y + usado + r.Base);
                usado += r.Alto;
            }
            hecho = true;
        }

        List<Renglon> Renglones(Contexto c, float ancho)
        {
            var clave = ((float)Math.Round(ancho, 2), c.Pagina, c.TotalPaginas);
            if (clave == claveRenglones) return renglones;
            claveRenglones = clave;
            renglones = Partir(c, ancho);
            if (MaxLineas is int max && renglones.Count > max)
            {
                renglones.RemoveRange(max, renglones.Count - max);
                if (max > 0) PonerElipsis(renglones[max - 1], ancho);
            }
            return renglones;
        }

        List<Renglon> Partir(Contexto c, float ancho)
        {
            var lineas = new List<Renglon>();
            var actual = new Renglon();
            float x = 0;
            Fuente ultima = default;
            float ultimoInterlineado = 0;

            void Cerrar()
            {
                if (actual.Piezas.Count == 0) AjustarAlto(actual, ultima, ultimoInterlineado);
                lineas.Add(actual);
                actual = new Renglon();
                x = 0;
            }

            void Poner(string texto, float anchoTexto, float anchoVisible, Fuente f, string color)
            {
                var ult = actual.Piezas.Count > 0 ? actual.Piezas[actual.Piezas.Count - 1] : null;
                if (ult != null && ult.Fuente.Equals(f) && ult.Color == color) { ult.Texto += texto; ult.Ancho += anchoTexto; }
                else actual.Piezas.Add(new Pieza { Texto = texto, Fuente = f, Color = color, X = x, Ancho = anchoTexto });
                actual.Ancho = x + anchoVisible;
                x += anchoTexto;
            }

            foreach (var t in Trozos)
            {
                var f = new Fuente(t.Tamano ?? c.Estilo.Tamano ?? 12, t.Negrita, t.Cursiva);
                var color = t.Color ?? "#000000";
                ultima = f;
                ultimoInterlineado = t.Interlineado ?? 0;
                string texto = t.Tipo switch
                {
                    TipoTrozo.Pagina => c.Pagina.ToString(CultureInfo.InvariantCulture),
                    TipoTrozo.TotalPaginas => c.TotalPaginas.ToString(CultureInfo.InvariantCulture),
                    _ => (t.Texto ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' '),
                };
                var parrafos = texto.Split('\n');
                for (int np = 0; np < parrafos.Length; np++)
                {
                    if (np > 0) Cerrar();
                    foreach (var (palabra, espacios) in Palabras(parrafos[np]))
                    {
                        float wp = Fuentes.Ancho(palabra, f), we = Fuentes.Ancho(espacios, f);
                        if (x > 0 && x + wp > ancho + Eps) Cerrar();
                        var resto = palabra;
                        // Una palabra más ancha que la línea se corta por caracteres.
                        while (x == 0 && wp > ancho + Eps && resto.Length > 1)
                        {
                            int n = 1;
                            while (n < resto.Length && Fuentes.Ancho(resto.Substring(0, n + 1), f) <= ancho + Eps) n++;
                            var trozo = resto.Substring(0, n);
                            float wt = Fuentes.Ancho(trozo, f);
                            Poner(trozo, wt, wt, f, color);
                            AjustarAlto(actual, f, t.Interlineado ?? 0);
                            Cerrar();
                            resto = resto.Substring(n);
                            wp = Fuentes.Ancho(resto, f);
                        }
                        Poner(resto + espacios, wp + we, wp, f, color);
                        AjustarAlto(actual, f, t.Interlineado ?? 0);
                    }
                }
            }
            if (actual.Piezas.Count > 0 || lineas.Count > 0) Cerrar();
            return lineas;
        }

        /// <summary>Palabras con los espacios que las siguen; los espacios iniciales van con una palabra vacía.</summary>
        static IEnumerable<(string, string)> Palabras(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                int a = i;
                while (i < s.Length && s[i] != ' ') i++;
                int b = i;
                while (i < s.Length && s[i] == ' ') i++;
                yield return (s.Substring(a, b - a), s.Substring(b, i - b));
            }
        }

        /// <summary>La línea toma el alto mayor de sus fuentes; LineHeight lo fija como múltiplo del tamaño.</summary>
        static void AjustarAlto(Renglon r, Fuente f, float interlineado)
        {
            if (f.Tamano <= 0) return;
            float natural = Fuentes.Interlinea(f);
            float alto = interlineado > 0 ? f.Tamano * interlineado : natural;
            float base_ = Fuentes.Ascenso(f) + (alto - natural) / 2;
            if (alto > r.Alto) r.Alto = alto;
            if (base_ > r.Base) r.Base = base_;
        }

        /// <summary>ClampLines: la última línea visible termina en la elipsis, recortada para que quepa.</summary>
        void PonerElipsis(Renglon r, float ancho)
        {
            if (r.Piezas.Count == 0) return;
            var ult = r.Piezas[r.Piezas.Count - 1];
            string texto = ult.Texto.TrimEnd();
            float wEl = Fuentes.Ancho(Elipsis, ult.Fuente);
            while (texto.Length > 0 && ult.X + Fuentes.Ancho(texto, ult.Fuente) + wEl > ancho + Eps)
                texto = texto.Substring(0, texto.Length - 1).TrimEnd();
            ult.Texto = texto + Elipsis;
            ult.Ancho = Fuentes.Ancho(ult.Texto, ult.Fuente);
            r.Ancho = ult.X + ult.Ancho;
        }
    }

    internal sealed class Columna : Elemento
    {
        public readonly List<Contenedor> Elementos = new();
        public float Espacio;

        public override bool Terminado => Elementos.All(e => e.Terminado);
        public override void Reiniciar() { foreach (var e in Elementos) e.Reiniciar(); }

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            float usado = 0, maxAncho = 0;
            bool alguno = false;
            foreach (var e in Elementos)
            {
                if (e.Terminado) continue;
                float sep = alguno ? Espacio : 0;
                if (alguno && usado + sep > alto + Eps) return new Plan(maxAncho, usado, Estado.Parcial);
                var p = e.Medir(c, ancho, alto - usado - sep);
                if (p.Estado == Estado.NoCabe) return alguno ? new Plan(maxAncho, usado, Estado.Parcial) : Plan.NoCabe;
                usado += sep + p.Alto;
                maxAncho = Math.Max(maxAncho, p.Ancho);
                alguno = true;
                if (p.Estado == Estado.Parcial) return new Plan(maxAncho, usado, Estado.Parcial);
            }
            return new Plan(maxAncho, usado, Estado.Completo);
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            float usado = 0;
            bool alguno = false;
            foreach (var e in Elementos)
            {
                if (e.Terminado) continue;
                float sep = alguno ? Espacio : 0;
                if (alguno && usado + sep > alto + Eps) break;
                float disp = alto - usado - sep;
                var p = e.Medir(c, ancho, disp);
                if (p.Estado == Estado.NoCabe && alguno) break;
                // Si ni el primero cabe, se dibuja igualmente en lo que queda.
                float h = p.Estado == Estado.NoCabe ? Math.Max(0, disp) : p.Alto;
                e.Dibujar(c, x, y + usado + sep, ancho, h);
                usado += sep + h;
                alguno = true;
                if (p.Estado != Estado.Completo) break;
            }
        }
    }

    internal enum TipoMedida { Relativa, Constante, Automatica }

    /// <summary>Fila de elementos lado a lado; se dibuja entera en una página.</summary>
    internal sealed class Fila : Atomico
    {
        public readonly List<(TipoMedida Tipo, float Valor, Contenedor Hueco)> Elementos = new();
        public float Espacio;

        public override void Reiniciar() { base.Reiniciar(); foreach (var e in Elementos) e.Hueco.Reiniciar(); }

        float[] Anchos(Contexto c, float ancho, float alto, out float fijos)
        {
            var a = new float[Elementos.Count];
            fijos = Espacio * Math.Max(0, Elementos.Count - 1);
            float pesos = 0;
            for (int i = 0; i < a.Length; i++)
            {
                var (tipo, valor, hueco) = Elementos[i];
                if (tipo == TipoMedida.Relativa) { pesos += valor; continue; }
                if (tipo == TipoMedida.Constante) a[i] = valor;
                else { var p = hueco.Medir(c, ancho, alto); a[i] = p.Estado == Estado.NoCabe ? 0 : p.Ancho; }
                fijos += a[i];
            }
            float resto = Math.Max(0, ancho - fijos);
            for (int i = 0; i < a.Length; i++)
                if (Elementos[i].Tipo == TipoMedida.Relativa) a[i] = pesos > 0 ? resto * Elementos[i].Valor / pesos : 0;
            return a;
        }

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            if (Elementos.Count == 0) return new Plan(0, 0, Estado.Completo);
            var a = Anchos(c, ancho, alto, out var fijos);
            if (fijos > ancho + Eps) return Plan.NoCabe;
            float h = 0;
            for (int i = 0; i < a.Length; i++)
            {
                var p = Elementos[i].Hueco.Medir(c, a[i], alto);
                if (p.Estado != Estado.Completo) return Plan.NoCabe;
                h = Math.Max(h, p.Alto);
            }
            bool relativos = Elementos.Any(e => e.Tipo == TipoMedida.Relativa);
            return new Plan(relativos ? ancho : Math.Min(ancho, a.Sum() + Espacio * (a.Length - 1)), h, Estado.Completo);
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            var a = Anchos(c, ancho, alto, out _);
            for (int i = 0; i < a.Length; i++)
            {
                Elementos[i].Hueco.Dibujar(c, x, y, a[i], alto);
                x += a[i] + Espacio;
            }
            hecho = true;
        }
    }

    internal sealed class Celda : Contenedor, ITableCellContainer
    {
        public int Span = 1;
        internal int Col;
    }

    /// <summary>
    /// Tabla de columnas relativas y constantes. Las celdas se colocan por filas en el orden en que se
    /// añaden; la cabecera se repite en cada página y las filas no se parten.
    /// </summary>
    internal sealed class Tabla : Elemento
    {
        public readonly List<(bool Relativa, float Valor)> Columnas = new();
        public readonly List<Celda> Cabecera = new(), Cuerpo = new();

        List<List<Celda>> filasCabecera, filas;
        int siguiente;
        bool hecho;

        public override bool Terminado => hecho && siguiente >= Filas().Count;

        public override void Reiniciar()
        {
            hecho = false; siguiente = 0;
            foreach (var x in Cabecera.Concat(Cuerpo)) x.Reiniciar();
        }

        List<List<Celda>> Filas() => filas ??= Colocar(Cuerpo);

        List<List<Celda>> Colocar(List<Celda> celdas)
        {
            var res = new List<List<Celda>>();
            int n = Math.Max(1, Columnas.Count), col = n;
            foreach (var x in celdas)
            {
                x.Span = Math.Max(1, Math.Min(x.Span, n));
                if (col + x.Span > n) { res.Add(new List<Celda>()); col = 0; }
                x.Col = col;
                col += x.Span;
                res[res.Count - 1].Add(x);
            }
            return res;
        }

        float[] Bordes(float ancho)
        {
            float fijos = Columnas.Where(k => !k.Relativa).Sum(k => k.Valor);
            float pesos = Columnas.Where(k => k.Relativa).Sum(k => k.Valor);
            float resto = Math.Max(0, ancho - fijos);
            var b = new float[Columnas.Count + 1];
            for (int i = 0; i < Columnas.Count; i++)
                b[i + 1] = b[i] + (Columnas[i].Relativa ? (pesos > 0 ? resto * Columnas[i].Valor / pesos : 0) : Columnas[i].Valor);
            return b;
        }

        static (float Alto, bool Cabe) AltoFila(Contexto c, List<Celda> fila, float[] b, float alto)
        {
            float h = 0;
            foreach (var x in fila)
            {
                var p = x.Medir(c, b[x.Col + x.Span] - b[x.Col], alto);
                if (p.Estado != Estado.Completo) return (0, false);
                h = Math.Max(h, p.Alto);
            }
            return (h, true);
        }

        static void DibujarFila(Contexto c, List<Celda> fila, float[] b, float x, float y, float alto)
        {
            foreach (var k in fila) k.Dibujar(c, x + b[k.Col], y, b[k.Col + k.Span] - b[k.Col], alto);
        }

        float AltoCabecera(Contexto c, float[] b, float alto, out bool cabe)
        {
            filasCabecera ??= Colocar(Cabecera);
            foreach (var x in Cabecera) x.Reiniciar();
            float h = 0;
            cabe = true;
            foreach (var f in filasCabecera)
            {
                var (a, ok) = AltoFila(c, f, b, alto - h);
                if (!ok) { cabe = false; return h; }
                h += a;
            }
            return h;
        }

        public override Plan Medir(Contexto c, float ancho, float alto)
        {
            if (Columnas.Count == 0) return new Plan(0, 0, Estado.Completo);
            var b = Bordes(ancho);
            float usado = AltoCabecera(c, b, alto, out var cabe);
            if (!cabe || usado > alto + Eps) return Plan.NoCabe;
            var todas = Filas();
            int i = siguiente;
            for (; i < todas.Count; i++)
            {
                var (h, ok) = AltoFila(c, todas[i], b, alto - usado);
                if (!ok || usado + h > alto + Eps) break;
                usado += h;
            }
            if (i == todas.Count) return new Plan(ancho, usado, Estado.Completo);
            return i == siguiente ? Plan.NoCabe : new Plan(ancho, usado, Estado.Parcial);
        }

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            hecho = true;
            if (Columnas.Count == 0) return;
            var b = Bordes(ancho);
            AltoCabecera(c, b, alto, out _);
            float usado = 0;
            foreach (var f in filasCabecera)
            {
                var (h, _) = AltoFila(c, f, b, alto - usado);
                DibujarFila(c, f, b, x, y + usado, h);
                usado += h;
            }
            var todas = Filas();
            bool alguna = false;
            while (siguiente < todas.Count)
            {
                var (h, ok) = AltoFila(c, todas[siguiente], b, alto - usado);
                if (!ok || usado + h > alto + Eps)
                {
                    if (alguna) break;
                    // Ni una fila cabe en la página: se dibuja igualmente en lo que queda.
                    if (!ok) h = Math.Max(0, alto - usado);
                }
                DibujarFila(c, todas[siguiente++], b, x, y + usado, h);
                usado += h;
                alguna = true;
            }
        }
    }

    /// <summary>Capas superpuestas; la principal decide el tamaño y las demás se dibujan en ese mismo espacio.</summary>
    internal sealed class Capas : Atomico
    {
        public readonly List<(bool Principal, Contenedor Hueco)> Lista = new();

        Contenedor Principal => Lista.FirstOrDefault(l => l.Principal).Hueco;

        public override void Reiniciar() { base.Reiniciar(); foreach (var l in Lista) l.Hueco.Reiniciar(); }

        public override Plan Medir(Contexto c, float ancho, float alto)
            => Principal?.Medir(c, ancho, alto) ?? new Plan(0, 0, Estado.Completo);

        public override void Dibujar(Contexto c, float x, float y, float ancho, float alto)
        {
            foreach (var l in Lista) l.Hueco.Dibujar(c, x, y, ancho, alto);
            hecho = true;
        }
    }
}
