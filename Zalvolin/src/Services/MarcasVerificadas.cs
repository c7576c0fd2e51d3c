/*
 * Keeps a process-wide, lock-guarded memory of the last brand check of each access card, keyed by
 * normalized UID. It performs that check by reading the card through a PC/SC reader and verifying
 * it with the public key. Comprobar always records its outcome. Estado and EstaVerificada answer
 * from that record only while it is no older than Validez.
 */
using System;
using System.Collections.Generic;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure.Llaveros;
using Zalvolin.Infrastructure.Pcsc;

namespace Zalvolin.Services
{
    /// <summary>
    /// Estado en que quedó la comprobación de la marca de la tarjeta, por UID normalizado.
    /// </summary>
    public static class MarcasVerificadas
    {
        /// <summary>
        /// Tiempo durante el que se da por bueno el estado recordado de una tarjeta.
        /// </summary>
        public static readonly TimeSpan Validez = TimeSpan.FromMinutes(10);

        private static readonly object _cerrojo = new object();
        /// <summary>
        /// Entries are only added or overwritten, never removed; staleness is decided when an entry
        /// is read.
        /// </summary>
        private static readonly Dictionary<string, (EstadoMarca Estado, DateTime Cuando)> _estados
            = new Dictionary<string, (EstadoMarca, DateTime)>();

        /// <summary>
        /// Indica si se exige que las tarjetas lleven la marca. Arranca encendido.
        /// </summary>
        public static bool Exigir { get; set; } = true;

        /// <summary>
        /// Recuerda el estado de la tarjeta, con la hora indicada o la actual.
        /// </summary>
        public static void Registrar(string uid, EstadoMarca estado, DateTime? cuando = null)
        {
            // Both writes and reads pass the UID through TarjetasAccesoService.Normalizar, so they
            // address the same key.
            lock (_cerrojo) _estados[TarjetasAccesoService.Normalizar(uid)] = (estado, cuando ?? DateTime.Now);
        }

        /// <summary>El estado recordado, si lo hay y sigue fresco.</summary>
        public static EstadoMarca? Estado(string uid, DateTime? ahora = null)
        {
            lock (_cerrojo)
            {
                if (!_estados.TryGetValue(TarjetasAccesoService.Normalizar(uid), out var registro)) return null;
                // A record exactly Validez old still counts; anything older reads as if the card
                // had never been checked.
                return (ahora ?? DateTime.Now) - registro.Cuando <= Validez ? registro.Estado : (EstadoMarca?)null;
            }
        }

        /// <summary>Solo la original es una tarjeta que el sistema acepta.</summary>
        public static bool EstaVerificada(string uid, DateTime? ahora = null)
        {
            EstadoMarca? e = Estado(uid, ahora);
            // Stale, missing, Error, SinMarca and FirmaInvalida states all give false.
            return e == EstadoMarca.Original;
        }

        /// <summary>
        /// Lee la marca de la tarjeta que hay en un lector y la comprueba con la clave pública.
        /// Hace una lectura física y no toca la UI.
        /// </summary>
        public static EstadoMarca Comprobar(string lector, string uid)
        {
            EstadoMarca estado;
            try
            {
                // A null session from the reader counts as Error, as does any exception, which is
                // logged with its message and not rethrown. Either way, the recorded state is
                // replaced, so a failed read overwrites an earlier Original.
                using (var publica = MarcaLlavero.ClavePublica())
                using (var pcsc = PcscLector.SesionPcsc.Abrir(lector, out _))
                    estado = pcsc == null ? EstadoMarca.Error : MarcaLlavero.Comprobar(pcsc, publica);
            }
            catch (Exception ex)
            {
                Logger.Escribir("Comprobación de la marca de la tarjeta: " + ex.Message);
                estado = EstadoMarca.Error;
            }

            // Sustituye el estado recordado por el de esta lectura.
            Registrar(uid, estado);
            return estado;
        }

        public static string TextoNoValida(EstadoMarca? estado)
        {
            // Null, Original and any other state fall through to the default prompt asking to
            // bring the card to the reader.
            switch (estado)
            {
                case EstadoMarca.SinMarca:       return "Esta tarjeta no es un original de Zalvolin (no lleva la marca del proveedor).";
                case EstadoMarca.FirmaInvalida:  return "La marca de esta tarjeta no es válida: no es un original de Zalvolin.";
                case EstadoMarca.Error:          return "No se pudo comprobar la tarjeta. Vuelva a acercarla al lector.";
                default:                         return "Acerque la tarjeta al lector para comprobar que es un original de Zalvolin.";
            }
        }
    }
}
