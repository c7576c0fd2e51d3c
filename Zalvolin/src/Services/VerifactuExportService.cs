/*
 * Holds the data for an export of chained VERI*FACTU invoice records: the filter that selects
 * them, the software-system block, each record with its link to the previous one and its tax
 * breakdown, and the result of the export. The types only carry values; apart from three computed
 * properties on RegistroVerifactu, no logic runs here. Each record points back to its predecessor,
 * so the chain can be checked in order and its outcome reported in CadenaCorrecta and ErrorCadena.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml.Schema;

namespace Zalvolin.Services
{
    /// <summary>
    /// Parámetros de una exportación VERI*FACTU: de quién es el archivo, hasta dónde
    /// llega, a qué serie pertenece y a qué requerimiento responde.
    /// </summary>
    public sealed class FiltroExportacionVerifactu
    {
        /// <summary>NIF del emisor.</summary>
        public string NifEmisor { get; set; }

        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }

        /// <summary>Serie a exportar (p. ej. "2025").</summary>
        public string Serie { get; set; }

        /// <summary>Referencia del requerimiento.</summary>
        public string RefRequerimiento { get; set; }
    }

    /// <summary>
    /// Datos del bloque <c>&lt;SistemaInformatico&gt;</c> del XML.
    /// </summary>
    public sealed class DatosSistemaInformatico
    {
        /// <summary>Productor del sistema informático (persona o empresa).</summary>
        public string NombreRazonProductor { get; set; }
        /// <summary>
        /// Tax id of the producer, kept next to its name.
        /// </summary>
        public string NifProductor { get; set; }

        /// <summary>Versión del sistema informático.</summary>
        public string Version { get; set; }

        /// <summary>Número de la instalación.</summary>
        public string NumeroInstalacion { get; set; }

        /// <summary>
        /// These defaults apply unless the caller sets other values.
        /// </summary>
        public string NombreSistema { get; set; } = "Zalvolin";
        public string IdSistema { get; set; } = "CG";
    }

    /// <summary>
    /// <c>&lt;RegistroAnterior&gt;</c> de un registro: identifica el registro previo de
    /// la cadena y su huella.
    /// </summary>
    public sealed class RegistroAnteriorRef
    {
        /// <summary>
        /// A record is linked to its predecessor by issuer NIF, number, issue date and that
        /// record's hash.
        /// </summary>
        public string NifEmisor { get; set; }
        public string NumSerie { get; set; }
        public string FechaExpedicion { get; set; }
        public string Huella { get; set; }
    }

    /// <summary>
    /// Un tipo del desglose de un registro: base y cuota.
    /// </summary>
    public sealed class DetalleDesgloseVerifactu
    {
        public decimal TipoIva { get; set; }
        public string CausaExencion { get; set; }
        public decimal Base { get; set; }
        public decimal Cuota { get; set; }
    }

    /// <summary>
    /// Un registro de facturación de la cadena VERI*FACTU, enlazado con el anterior.
    /// </summary>
    public sealed class RegistroVerifactu
    {
        /// <summary>
        /// Id of the record itself, separate from FacturaId of the invoice it describes.
        /// </summary>
        public int Id { get; set; }
        public int FacturaId { get; set; }

        /// <summary>alta | anulacion.</summary>
        public string Tipo { get; set; }
        public string Serie { get; set; }
        public string NifEmisor { get; set; }
        public string NumSerie { get; set; }
        public string FechaExpedicion { get; set; }
        public string TipoFactura { get; set; }

        /// <summary>
        /// The totals are kept as strings, while the breakdown and BaseImponible use decimal.
        /// </summary>
        public string CuotaTotal { get; set; }
        public string ImporteTotal { get; set; }
        public string HuellaAnterior { get; set; }
        public string Huella { get; set; }
        public string FechaHoraHuso { get; set; }
        public string EstadoEnvio { get; set; }

        /// <summary>Registro anterior de la cadena.</summary>
        public RegistroAnteriorRef Anterior { get; set; }

        /// <summary>S / N.</summary>
        public string Subsanacion { get; set; }
        public string RechazoPrevio { get; set; }
        public string SinRegistroPrevio { get; set; }

        /// <summary>Destinatario.</summary>
        public string DestNombre { get; set; }
        public string DestNif { get; set; }

        /// <summary>
        /// Nullable id of the replaced item; it is null when nothing is replaced.
        /// </summary>
        public int? SustituyeA { get; set; }
        public string FirmaEstado { get; set; }
        public string XmlFirmado { get; set; }

        public string ClienteNombre { get; set; }
        public string ClienteNif { get; set; }
        public string Descripcion { get; set; }
        public decimal BaseImponible { get; set; }

        /// <summary>Identidad de la factura rectificada.</summary>
        public string RectificadaNumSerie { get; set; }
        public string RectificadaFecha { get; set; }

        /// <summary>
        /// Only the exact lowercase "alta" counts as an issue record; any other value, including
        /// null, gives false.
        /// </summary>
        public bool EsAlta => Tipo == "alta";

        /// <summary>
        /// A record is rectifying when TipoFactura starts with an uppercase "R" under ordinal
        /// comparison, as in "R1"; a null type gives false.
        /// </summary>
        public bool EsRectificativa => TipoFactura != null && TipoFactura.StartsWith("R", StringComparison.Ordinal);

        /// <summary>
        /// Si la factura lleva destinatario: en toda alta salvo F2 (simplificada) y R5.
        /// </summary>
        public bool LlevaDestinatario => EsAlta && TipoFactura != "F2" && TipoFactura != "R5";

        /// <summary>Desglose por tipo impositivo.</summary>
        public List<DetalleDesgloseVerifactu> Desglose { get; set; } = new List<DetalleDesgloseVerifactu>();
    }

    /// <summary>
    /// Resultado de una exportación de registros VERI*FACTU: qué archivos se
    /// generaron y si la cadena quedó enlazada correctamente.
    /// </summary>
    public sealed class ResultadoExportacionVerifactu
    {
        /// <summary>
        /// Record totals, split into issue records and cancellations.
        /// </summary>
        public int Registros { get; set; }
        public int Altas { get; set; }
        public int Anulaciones { get; set; }
        /// <summary>
        /// These lists are get-only and created empty, so callers add to them and cannot replace
        /// them or leave them null.
        /// </summary>
        public List<string> ArchivosXml { get; } = new List<string>();
        public List<string> ArchivosFirmados { get; } = new List<string>();
        public string ArchivoCsv { get; set; }
        /// <summary>
        /// Whether the chain links held, with ErrorCadena describing the failure.
        /// </summary>
        public bool CadenaCorrecta { get; set; }
        public string ErrorCadena { get; set; }
        public List<string> Avisos { get; } = new List<string>();
    }
}
