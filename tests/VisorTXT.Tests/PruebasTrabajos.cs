using System;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// WinForms under Mono wants one thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ascii.VisorTXT.Tests
{
    // One test a job of the viewer, through the window as Program.Main makes it. Files are named
    // by relative paths, as under Mono an argument that starts with '/' is an option.
    public class PruebasTrabajos
    {
        internal static VentanaPrincipal Ventana(Config cfg, params string[] args)
        {
            VentanaPrincipal v = new VentanaPrincipal(Opciones.Analizar(args), cfg ?? new Config());
            v.Show();
            for (int i = 0; i < 10; i++) Application.DoEvents();
            return v;
        }

        internal static RichTextBox Texto(Form v) { return v.Controls.OfType<RichTextBox>().Single(); }

        internal static string Estado(Form v)
        {
            return string.Join("|", v.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));
        }

        // The menu item or toolbar button with this text (without '&').
        internal static ToolStripItem Elemento(Form v, string texto)
        {
            return v.Controls.OfType<ToolStrip>().SelectMany(t => Todos(t.Items)).First(i => i.Text.Replace("&", "") == texto);
        }

        static System.Collections.Generic.IEnumerable<ToolStripItem> Todos(ToolStripItemCollection items)
        {
            foreach (ToolStripItem i in items)
            {
                yield return i;
                if (i is ToolStripMenuItem) foreach (ToolStripItem s in Todos(((ToolStripMenuItem)i).DropDownItems)) yield return s;
            }
        }

        internal static int Paginas(PrintDocument doc)
        {
            PreviewPrintController pc = new PreviewPrintController();
            doc.PrintController = pc;
            doc.Print();
            return pc.GetPreviewPageInfo().Length;
        }

        [Fact]
        public void VerArchivoDesdeLineaDeComandos()
        {
            File.WriteAllBytes("informe.txt", Encoding.GetEncoding(850).GetBytes("Año\r\nLínea ─\r\n"));
            using (VentanaPrincipal v = Ventana(null, "informe.txt", "/t:X"))
            {
                Assert.Equal("Año\nLínea ─\n", Texto(v).Text);
                Assert.Equal("X - informe.txt - Visor ASCII", v.Text);
                string estado = Estado(v);
                Assert.Contains("2 líneas", estado);
                Assert.Contains("DOS 850 (auto)", estado);
                Assert.Contains("14 bytes", estado);
                Assert.Contains(Path.GetFullPath("informe.txt"), estado);
            }
        }

        [Fact]
        public void CodificacionAutomaticaSinBom()
        {
            File.WriteAllBytes("bom.txt", new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("Línea con BOM\n")).ToArray());
            using (VentanaPrincipal v = Ventana(null, "bom.txt"))
            {
                Assert.Equal("Línea con BOM\n", Texto(v).Text);
                Assert.Contains("Codificación: UTF-8 (auto)", Estado(v));
                Texto(v).Select(13, 0);
                Assert.Contains("Lín 1, Col 14", Estado(v));
            }
        }

        [Fact]
        public void ImprimirDesdeLaVentana()
        {
            File.WriteAllText("largo.txt", "uno\ndos\fTres\n" + new string('x', 120) + "\n");
            using (VentanaPrincipal v = Ventana(null, "largo.txt"))
            {
                // What Vista previa and Imprimir hand to their dialogs.
                Impresor imp = (Impresor)typeof(VentanaPrincipal).GetMethod("CrearImpresor", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                Assert.True(imp.Documento.DefaultPageSettings.Landscape);
                Assert.Equal(2, Paginas(imp.Documento));
                // The preview window prints its document again: the same pages.
                Assert.Equal(2, Paginas(imp.Documento));
            }
        }
    }
}
