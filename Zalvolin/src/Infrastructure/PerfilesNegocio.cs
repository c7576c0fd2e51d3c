/*
 * The business profile in use (academy, gym, hair salon, school or the generic one) and what it
 * changes: the colour theme of the windows and the file of vocabulary that retouches the Spanish
 * texts (Lang/Perfiles/<Id>.json). Aplicar reads the profile from the configuration; an empty or
 * unknown value means the generic profile, which keeps the original colours.
 */
using System;
using System.Drawing;

namespace Zalvolin.Infrastructure
{
    /// <summary>Perfil de negocio activo y su tema visual.</summary>
    public static class PerfilesNegocio
    {
        /// <summary>El perfil en uso; Genérico hasta que se aplique la configuración.</summary>
        public static PerfilNegocio Actual { get; private set; } = PerfilNegocio.Generico;

        /// <summary>Colores del perfil en uso.</summary>
        public static TemaVisual Tema { get; private set; } = TemaDe(PerfilNegocio.Generico);

        /// <summary>
        /// Identificador del perfil tal como se guarda en la configuración y da nombre a su
        /// archivo de vocabulario: "generico", "academia", "gimnasio", "peluqueria", "escuela".
        /// </summary>
        public static string Id(PerfilNegocio perfil) => perfil.ToString().ToLowerInvariant();

        /// <summary>Toma el perfil de la configuración (<c>perfil_negocio</c>) y su tema.</summary>
        public static void Aplicar(ConfiguracionApp cfg)
        {
            Actual = Leer(cfg?.config?.perfil_negocio);
            Tema = TemaDe(Actual);
        }

        /// <summary>Acepta el identificador o el nombre del perfil, sin distinguir mayúsculas ni tildes.</summary>
        private static PerfilNegocio Leer(string texto)
        {
            string t = (texto ?? "").Trim().ToLowerInvariant().Replace("é", "e").Replace("í", "i");
            foreach (PerfilNegocio p in Enum.GetValues(typeof(PerfilNegocio)))
                if (Id(p) == t) return p;
            return PerfilNegocio.Generico;
        }

        private static TemaVisual TemaDe(PerfilNegocio perfil) => perfil switch
        {
            PerfilNegocio.Academia => Colores(Color.FromArgb(25, 64, 110), Color.FromArgb(41, 98, 160), Color.FromArgb(25, 64, 110),
                                          Color.FromArgb(236, 243, 250), Color.FromArgb(176, 196, 222)),
            PerfilNegocio.Gimnasio => Colores(Color.FromArgb(150, 60, 5), Color.FromArgb(217, 95, 14), Color.FromArgb(150, 60, 5),
                                          Color.FromArgb(254, 242, 234), Color.FromArgb(96, 96, 104)),
            PerfilNegocio.Peluqueria => Colores(Color.FromArgb(120, 34, 85), Color.FromArgb(173, 56, 125), Color.FromArgb(120, 34, 85),
                                            Color.FromArgb(250, 239, 246), Color.FromArgb(205, 180, 196)),
            PerfilNegocio.Escuela => Colores(Color.FromArgb(28, 94, 57), Color.FromArgb(46, 139, 87), Color.FromArgb(28, 94, 57),
                                         Color.FromArgb(237, 248, 240), Color.FromArgb(170, 204, 180)),
            // Genérico: los colores del ZalvoLin original (controles del sistema y escritorio gris).
            // La barra de herramientas lleva texto blanco (UiKit.BotonBarra): siempre el tono oscuro.
            _ => Colores(Color.FromArgb(0, 84, 153), Color.FromArgb(0, 120, 215), Color.FromArgb(0, 84, 153),
                      SystemColors.Control, SystemColors.ControlDark),
        };

        private static TemaVisual Colores(Color barra, Color acento, Color acentoOscuro, Color lateral, Color escritorio)
            => new TemaVisual { Barra = barra, Acento = acento, AcentoOscuro = acentoOscuro, Lateral = lateral, Escritorio = escritorio };
    }
}
