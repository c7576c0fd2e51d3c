/*
 * Opens a door by sending one pulse to a channel of a USB relay, chosen by serial number, off the
 * caller's thread. A lock-guarded flag lets only one pulse run at a time, and the flag is cleared
 * when the pulse ends or fails. The pulse function comes through the constructor and is
 * ReleUsbHid.Pulso by default.
 */
using System;
using System.Threading.Tasks;
using Zalvolin.Helpers;
using Zalvolin.Infrastructure.Rele;

namespace Zalvolin.Services
{
    /// <summary>
    /// Abre un punto de control sobre un relé USB HID.
    ///
    /// El pulso es síncrono y de pocos milisegundos: se lanza en un hilo de
    /// fondo para no frenar la presentación de la tarjeta.
    ///
    /// Un relé no sabe de negados ni de avisos: por eso
    /// <see cref="Senalar"/> no hace nada.
    /// </summary>
    public sealed class ReleUsbApertura : IApertura
    {
        private readonly string _serie;
        private readonly int _canal;
        private readonly Pulsar _pulso;
        private bool _abierto;
        private readonly object _cerrojo = new();

        /// <summary>Se puede sustituir en las pruebas sin tocar el bus USB.</summary>
        public delegate bool Pulsar(string serie, int canal, TimeSpan duracion, out string detalle);

        public ReleUsbApertura(string nombre, string serie, int canal, Pulsar pulso = null)
        {
            Nombre = string.IsNullOrWhiteSpace(nombre) ? "Relé USB" : nombre;
            _serie = serie;
            _canal = canal;
            _pulso = pulso ?? ReleUsbHid.Pulso;
        }

        public string Nombre { get; }

        public void Abrir(TimeSpan duracion)
        {
            // The flag is checked and set under one lock, so two cards presented together cannot
            // start two pulses; the second call is dropped, not queued.
            lock (_cerrojo) { if (_abierto) return; _abierto = true; }

            _ = Task.Run(() =>
            {
                try
                {
                    // A false return means the pulse did not go through; the detail text is only
                    // logged and the pulse is not retried.
                    if (!_pulso(_serie, _canal, ControlPuerta.Acotar(duracion), out var detalle))
                        Logger.Escribir($"Relé «{Nombre}»: {detalle}");
                }
                catch (Exception ex)
                {
                    // Un relé que no responde no puede tumbar el acceso.
                    Logger.Escribir($"Relé «{Nombre}»: {ex.Message}");
                }
                finally
                {
                    lock (_cerrojo) { _abierto = false; }
                }
            });
        }

        public void Senalar(SenalAcceso senal) { }
    }
}
