using System.Linq;
using Zalvolin.Infrastructure;
using Zalvolin.Licencias;
using Zalvolin.Repositories;
using Zalvolin.Views;

namespace Zalvolin.Tests;

/// <summary>Arranque: entrar con el usuario inicial y ver la licencia de demostración.</summary>
public class ArranqueTests
{
    [Fact]
    public void Login_del_admin_inicial_deja_la_sesion_abierta_y_recuerda_el_usuario()
    {
        Entorno.Nuevo();
        Session.UserId = 0; Session.Username = null; Session.Rol = null;
        UsuariosRepository.HashearPasswordsEnClaro();              // lo hace Program al arrancar
        var admin = UsuariosRepository.Autenticar("admin", "admin");
        Assert.True(admin.DebeCambiarPassword);
        UsuariosRepository.CambiarPassword(admin.Id, "Gimnasio-2026");   // lo que guarda frmCambiarPassword

        using var login = new frmLogin();
        Assert.True(login.IniciarSesion("admin", "Gimnasio-2026"));

        Assert.Equal(admin.Id, Session.UserId);
        Assert.Equal("admin", Session.Username);
        Assert.True(Session.EsAdmin);
        Assert.Equal("admin", ConfigManager.Cargar().config.ultimo_usuario);
        Assert.False(UsuariosRepository.EsPrimerAcceso());
        // El login carga Lang/Español.json: las claves con el marcador "-" salen con su texto.
        Assert.Equal("Nuevo", IdiomaManager.GetTexto("Texto_Nuevo", "-Nuevo"));
        Assert.Equal("Mayúsculas visuales", IdiomaManager.GetTexto("Configuracion_Mayusculas", "-Mayusculas Visuales"));

        // La ventana principal abre con todo lo que su Load engancha; al cerrarla, la copia del cierre.
        var cfg = ConfigManager.Cargar();
        (cfg.copias ??= new OpcionesCopias()).al_cerrar = true;
        ConfigManager.Guardar(cfg);
        using var principal = new frmPrincipal();
        principal.Show();
        Application.DoEvents();
        Assert.True(principal.Visible);
        // Un aviso sale en la barra al lado de «Licencia: …»: el texto de la licencia, si no cabe, no pisa el aviso.
        Avisos.Exito(principal, "Cliente creado correctamente");
        Application.DoEvents();
        var barra = Entorno.Controles<StatusStrip>(principal).Single();
        var aviso = barra.Items.Cast<ToolStripItem>().Single(i => i.Text.Contains("Cliente creado")).Bounds;
        using var imagen = new System.Drawing.Bitmap(barra.Width, barra.Height);
        barra.DrawToBitmap(imagen, new System.Drawing.Rectangle(System.Drawing.Point.Empty, barra.Size));
        var fondo = imagen.GetPixel(aviso.Right - 3, 1);
        Assert.All(Enumerable.Range(aviso.Right - 7, 5), x => Assert.All(Enumerable.Range(aviso.Top, aviso.Height),
            y => Assert.Equal(fondo, imagen.GetPixel(x, y))));
        principal.Close();
        Assert.Contains(System.IO.Directory.GetFiles(Services.BackupService.Carpeta), a => a.EndsWith("_cierre.zip"));
    }

    [Fact]
    public void Ventana_de_licencia_muestra_la_demostracion_y_no_acepta_un_texto_cualquiera()
    {
        Entorno.Nuevo();
        using var f = new frmLicencia();
        var textos = Entorno.Controles<Label>(f).Select(l => l.Text).ToList();
        Assert.Contains(textos, t => t.Contains("demostración"));
        Assert.Contains("0 de 10 permitidos", textos);

        Assert.Equal(EstadoLicencia.Invalida, LicenciaService.Instalar("esto no es una licencia"));
        Assert.Equal(EstadoLicencia.Demo, LicenciaService.Refrescar());
        Assert.True(string.IsNullOrEmpty(ConfigManager.Cargar().config?.licencia));
    }

    [Fact]
    public void Al_abrir_una_ventana_lo_que_no_cabe_crece_tambien_en_la_pestana_que_no_se_ve()
    {
        Entorno.Nuevo();
        using var ventana = new FormBase { Size = new System.Drawing.Size(500, 400) };
        var pestanas = new TabControl { Dock = DockStyle.Fill };
        pestanas.TabPages.Add(new TabPage("Primera"));
        pestanas.TabPages.Add(new TabPage("Segunda"));
        // Un botón cuyo texto pide varias líneas, en un panel bajo, y una fila fija más baja que su etiqueta.
        var boton = new Button { Text = "Generar las cuotas pendientes de todos los clientes", Width = 90, Height = 23, Top = 10 };
        var panel = new Panel { Width = 300, Height = 40 };
        panel.Controls.Add(boton);
        var tabla = new TableLayoutPanel { Top = 100, Width = 300, Height = 60, ColumnCount = 1, RowCount = 2 };
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 5F));
        tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var etiqueta = new Label { Text = "Total por cuota", AutoSize = true };
        tabla.Controls.Add(etiqueta, 0, 0);
        pestanas.TabPages[1].Controls.AddRange(new Control[] { panel, tabla });
        ventana.Controls.Add(pestanas);

        ventana.Show();
        Application.DoEvents();
        Assert.True(boton.Height > 23);
        Assert.True(panel.ClientSize.Height >= boton.Bottom, $"panel {panel.ClientSize.Height}, botón hasta {boton.Bottom}");
        Assert.Equal(SizeType.AutoSize, tabla.RowStyles[0].SizeType);
    }
}
