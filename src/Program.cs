using System;
using System.Windows.Forms;

static class Program
{
    /// <summary>
    /// Ponto de entrada do programa: abre a janela principal.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new FormPrincipal());
    }
}
