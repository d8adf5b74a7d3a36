using System;
using System.Windows.Forms;

namespace Ascii.VisorTXT
{
    internal static class Program
    {
        // Exit codes as in Opciones.TextoAyuda: 0 OK, 1 parameters, 2 file not found, 3 printing.
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Opciones op = Opciones.Analizar(args);
            if (op.Ayuda)
            {
                MessageBox.Show(Opciones.TextoAyuda(), "VisorTXT - Parámetros", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            Config cfg = Config.Cargar();
            if (op.ImprimirYSalir)
            {
                if (op.Archivo == null) return 1;
                // The window is made but never shown: it loads the file and prints it.
                using (VentanaPrincipal v = new VentanaPrincipal(op, cfg))
                {
                    v.Abrir(op.Archivo);
                    return v.ImprimirDirecto(op.Impresora);
                }
            }
            Application.Run(new VentanaPrincipal(op, cfg));
            return 0;
        }
    }
}
