using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ascii.VisorTXT.Tests
{
    public class PruebasTrabajos
    {
        [Fact]
        public void VerArchivoDesdeLineaDeComandos()
        {
            string ruta = "informe.txt";
            File.WriteAllBytes(ruta, Encoding.GetEncoding(850).GetBytes("Año\r\nLínea ─\r\n"));
            using (VentanaPrincipal v = new VentanaPrincipal(Opciones.Analizar(new[] { ruta, "/t:X" }), new Config()))
            {
                v.Show();
                for (int i = 0; i < 20; i++) Application.DoEvents();
                RichTextBox txt = v.Controls.OfType<RichTextBox>().Single();
                Assert.Equal("Año\nLínea ─\n", txt.Text);
                Assert.Equal("X - informe.txt - Visor ASCII", v.Text);
                string estado = string.Join("|", v.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.Contains("2 líneas", estado);
                Assert.Contains("DOS 850 (auto)", estado);
                Assert.Contains(Path.GetFullPath(ruta), estado);
            }
        }
    }
}
