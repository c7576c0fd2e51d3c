/*
 * Keeps the list of VB6 source paths in a text file under the user's roaming application data, one
 * path per line, so the wizard finds them again on later runs. Read and write errors are
 * swallowed, so remembering is best-effort.
 */
namespace Zalvolin.Migrador;

// Recuerda las fuentes VB6 (Modulo.bas, frmImport.frm) entre usos del migrador: cada
// ordenador lleva las suyas y, una vez indicadas, las próximas aperturas las encuentran
// solas —y prueban sus contraseñas— sin volver a explorar.
internal static class FuentesRecordadas
{
    static string Archivo => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Zalvolin", "migrador_fuentes.txt");

    public static List<string> Cargar()
    {
        try
        {
            // Lines are trimmed and blank ones dropped. A missing or unreadable file gives an
            // empty list.
            return File.Exists(Archivo)
                ? File.ReadAllLines(Archivo).Where(l => l.Trim().Length > 0).Select(l => l.Trim()).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    public static void Guardar(IEnumerable<string> rutas)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Archivo));
            File.WriteAllLines(Archivo, rutas);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
