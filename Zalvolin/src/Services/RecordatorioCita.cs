/*
 * Holds one appointment reminder ready to send or skip: the booking, channel, destination and
 * message, plus an exclusion reason; Valido is true only when that reason is Ninguno.
 */
using Zalvolin.Models;

namespace Zalvolin.Services
{
    /// <summary>Un recordatorio de cita: a quién, por qué canal y, si se salta, el motivo.</summary>
    public sealed class RecordatorioCita
    {
        public ReservaDetalle Cita { get; set; }
        public CanalLote Canal { get; set; }
        public string Destino { get; set; }
        public string Asunto { get; set; }
        public string Texto { get; set; }
        public MotivoExclusion Motivo { get; set; }

        public bool Valido => Motivo == MotivoExclusion.Ninguno;
    }
}
