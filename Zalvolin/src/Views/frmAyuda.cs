/*
 * Shows a fixed-size help dialog with the database, settings and backup locations, each in a
 * read-only text box with a button that opens its folder. Web links and a close button follow. The
 * constructor lays out rows from top to bottom, passing a running y coordinate by reference to
 * Fila and Enlace, which advance it. RutasSistema supplies the paths, and AbrirCarpeta and the
 * public AbrirUrl open Explorer or the browser through the shell; the about dialog uses AbrirUrl
 * too.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using Zalvolin.Infrastructure;
using Zalvolin.Services;
using FontAwesome.Sharp;
namespace Zalvolin.Views

//Ventana de ayuda: muestra la versión del programa, sus rutas de datos y los enlaces web y de soporte.
{
    public class frmAyuda : Form
    {
        private static String T(String clave, String defecto) => IdiomaManager.GetTexto(clave, defecto);
        #region Definición de rutas del sistema

        //Ruta visible en pantalla y si es un archivo o una carpeta, para abrirla en el explorador de Windows.
        public sealed class RutaSistema
        {
            /// <summary>
            /// All values are set once here and exposed only through get-only properties, so an
            /// instance never changes.
            /// </summary>
            public RutaSistema(String etiqueta, String ruta, Boolean esArchivo)
            {
                Etiqueta = etiqueta;
                Ruta = ruta;
                EsArchivo = esArchivo;
            }

            public String Etiqueta { get; }
            public String Ruta { get; }
            public Boolean EsArchivo { get; }
        }
        #endregion

        #region Construccion del objeto

        //Devuelve las rutas del sistema, únicamente informativas (no editables).
        public static IReadOnlyList<RutaSistema> RutasSistema() => new[]
        {
            new RutaSistema(T("Ayuda_BaseDatos", "Base de datos"), Db.RutaBaseDatos ?? "(no inicializada)", true),
            new RutaSistema(T("Ayuda_Configuracion", "Configuración"), ConfigManager.RutaConfiguracion, true),
            new RutaSistema(T("Ayuda_Copias", "Copias de seguridad"), Db.RutaBaseDatos == null ? "" : BackupService.Carpeta, false),
        };
        public frmAyuda()
        {
            Text = T("Ayuda_Titulo", "Ayuda y datos del programa");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(640, 300);

            // Poner returns the control it placed, which lets this same expression set the label's
            // font.
            UiKit.Poner(this, new Label { Text = T("Nombre_Software", "ZalvoLin"), AutoSize = true }, 12, 12, 200)
                 .Font = new System.Drawing.Font(Font.FontFamily, 14f, System.Drawing.FontStyle.Bold);
            // This version comes from Application.ProductVersion.
            UiKit.Poner(this, new Label { Text = T("Texto_Version", "Versión") + " " + Application.ProductVersion, AutoSize = true, ForeColor = System.Drawing.Color.DimGray }, 14, 42, 300);

            // Rows start at y 72, and each path row adds 34 and each link row 24. Paths sit at 72,
            // 106 and 140, links at 174, 198 and 222, and y ends at 246, above the close button at
            // 260.
            int y = 72;
            foreach (var ruta in RutasSistema())
                Fila(ruta.Etiqueta, ruta.Ruta, ref y, () => AbrirCarpeta(ruta.Ruta, ruta.EsArchivo));
            Enlace(T("Ayuda_Web", "Web"), UrlWeb, ref y);
            Enlace(T("Ayuda_Manual", "Manual"), "https://producto.example/ayuda", ref y);
            Enlace(T("Ayuda_Contacto", "Contacto"), "https://producto.example/contacto", ref y);

            var cerrar = UiKit.Poner(this, new Button { Text = T("Texto_Cerrar", "Cerrar"), DialogResult = DialogResult.Cancel }, 548, 260, 80);
            CancelButton = AcceptButton = cerrar;

        }
        #endregion

        #region Métodos auxiliares

        //Añade una fila "etiqueta / ruta" de solo lectura (seleccionable para poder copiarla) con el botón «Abrir carpeta» a su derecha.
        private void Fila(String etiqueta, String valor, ref int y, Action abrir)
        {
            // The label sits at y + 3 and the button at y − 1 so both line up with the text box.
            UiKit.Etiqueta(this, etiqueta, 12, y + 3);
            // ReadOnly keeps the path selectable for copying but not editable.
            UiKit.Poner(this, new TextBox { ReadOnly = true, Text = valor }, 150, y, 370);
            var ir = new Button
            {
                Text = T("Ayuda_AbrirCarpeta", "Abrir carpeta"),
            };
            ir.Click += (s, e) => abrir();
            UiKit.Poner(this, ir, 528, y - 1, 100);
            y += 34;
        }

        //Añade una fila "etiqueta / enlace" con un LinkLabel.
        private void Enlace(String etiqueta, String url, ref int y)
        {
            UiKit.Etiqueta(this, etiqueta, 12, y);
            UiKit.Poner(this, new LinkLabel { Text = url, AutoSize = true }, 150, y + 3, 300)
                .LinkClicked += (s, e) => AbrirUrl(url, this);
            y += 24;
        }

        //Abre en el explorador de Windows la carpeta que contiene la ruta: si es un archivo, su carpeta contenedora.
        private void AbrirCarpeta(String ruta, Boolean esArchivo)
        {
            try
            {
                // A blank path does nothing, which covers the empty backup entry when the database
                // path is not set.
                if (String.IsNullOrWhiteSpace(ruta)) return;
                // For a file, its containing folder is used; a missing folder is created first,
                // and errors such as a path with no folder part are reported through UiKit.Error.
                var carpeta = esArchivo ? Path.GetDirectoryName(ruta) : ruta;
                if (!Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);
                // UseShellExecute must be true for the shell to open a folder path in Explorer,
                // because .NET's Process.Start defaults it to false.
                Process.Start(Shell(carpeta));
            }
            catch (Exception ex)
            {
                UiKit.Error(this, ex);
            }
        }

        #endregion

        #region Métodos públicos

        //Dirección web del sitio.
        public const String UrlWeb = "https://producto.example/";

        //Abre la ruta o la URL con el programa asociado: el shell en Windows; en Linux (Mono no recurre a él) xdg-open.
        private static ProcessStartInfo Shell(String destino) =>
            Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + destino.Replace("\"", "\\\"") + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(destino) { UseShellExecute = true };

        //Abre una URL con el navegador, de forma tolerante a fallos.
        public static void AbrirUrl(String url, IWin32Window dueno = null)
        {
            // The same shell start opens the URL in the default browser; on failure the message
            // includes the URL so it can be typed by hand, and dueno may be null.
            try { Process.Start(Shell(url)); }
            catch (Exception ex) { UiKit.Error(dueno, new ReglaNegocioException(String.Format(T("Ayuda_SinNavegador", "No se ha podido abrir el navegador ({0}).\n\nVisite {1}"), ex.Message, url))); }
        }
        #endregion
    }
}
