/*
 * Contract for a cloud backup destination: upload a local file under a remote name, list, download
 * into a stream and delete, with optional byte progress and cancellation. Also the kinds of
 * backup.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Zalvolin.Infrastructure;

namespace Zalvolin.Services.Copias;

public enum TipoCopia { Automatica, Cierre, Manual, Previa, Antigua }
