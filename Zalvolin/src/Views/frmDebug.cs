/*
 * An empty 800 by 450 debug window. Its only state is a components container, which is released
 * when the form is disposed.
 */
using System.Windows.Forms;

namespace Zalvolin.Views;

public class frmDebug : Form
{
    private System.ComponentModel.IContainer? components;

    public frmDebug()
    {
        InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(800, 450);
        this.Text = "frmDebug";
    }
}
