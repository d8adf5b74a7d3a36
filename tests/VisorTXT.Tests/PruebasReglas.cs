/*
 * Checks the rules the viewer's jobs rest on, each test calling one piece directly with fixed
 * input and asserting the result. The pieces are argument parsing, saving and loading the settings
 * file, encoding detection from raw bytes, and page counting for printing. The last test drives
 * search through a window built by PruebasTrabajos.Ventana, and page counts go through
 * PruebasTrabajos.Paginas. The settings test writes and deletes the file at Config.Ruta, so it
 * shares that file with PruebasTrabajos.ArchivoDeConfiguracion.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Ascii.VisorTXT.Tests
{
    // The rules that the jobs rest on.
    public class PruebasReglas
    {
        [Fact]
        public void OpcionesAnalizar()
        {
            // Each switch shows one parsing rule: both '/' and '-' start a switch, ':' or '='
            // separates the value, and quotes around a value are removed.
            Opciones o = Opciones.Analizar(new[] { "/t:a=b", "-e=UTF8", "/f:abc", "/g:\"7\"", "/pr:\"Mi impresora\"" });
            Assert.Equal("a=b", o.Titulo);
            // The encoding name comes back in lower case, and the non-numeric "/f:abc" leaves the
            // size at 0.
            Assert.Equal("utf8", o.Codificacion);
            Assert.Equal(0, o.TamFuente);
            Assert.Equal(7, o.IrALinea);
            Assert.True(o.ImprimirYSalir);
            Assert.Equal("Mi impresora", o.Impresora);
            Assert.Null(o.Archivo);
            // A bare "/" is taken as the file, and the later "otro.txt" does not replace it.
            Assert.Equal("/", Opciones.Analizar(new[] { "/", "otro.txt" }).Archivo);
            Assert.Equal("a b.txt", Opciones.Analizar(new[] { "\"a b.txt\"" }).Archivo);
        }

        [Fact]
        public void ConfigGuardarYCargar()
        {
            Config c = new Config() { Fuente = "Courier New", TamFuente = 12, OemPredeterminado = 437, Maximizada = false, Ancho = 800,
                                      ColorFondo = "000080", AjustarImpresion = false, EncabezadoImpresion = false, SaltoPaginaFF = false };
            c.Guardar();
            Config l = Config.Cargar();
            // Alto is never set on c, yet the test expects 700 back.
            Assert.Equal(new object[] { "Courier New", 12, 437, false, 800, 700, "000080", false, false, false },
                         new object[] { l.Fuente, l.TamFuente, l.OemPredeterminado, l.Maximizada, l.Ancho, l.Alto, l.ColorFondo, l.AjustarImpresion, l.EncabezadoImpresion, l.SaltoPaginaFF });

            // The test expects 10 and 850: the line starting with ';' is ignored, and 37 and 1252
            // are not kept.
            File.WriteAllText(Config.Ruta, "; TamFuente=12\n[Visor]\nTamFuente=37\nOEM=1252\n");
            l = Config.Cargar();
            Assert.Equal(10, l.TamFuente);
            Assert.Equal(850, l.OemPredeterminado);
            File.WriteAllText(Config.Ruta, "TamFuente=x\n");
            Assert.Equal(10, Config.Cargar().TamFuente);
            File.Delete(Config.Ruta);
        }

        /// <summary>
        /// Returns the code page chosen for the bytes when oem is the default DOS page.
        /// </summary>
        static int Detectar(int oem, params byte[] datos) { return Lector.Detectar(datos, oem).CodePage; }

        [Fact]
        public void LectorDetectar()
        {
            Encoding bom = Lector.Detectar(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, 850);
            // GetPreamble returning 3 bytes means the UTF-8 encoding keeps the BOM.
            Assert.Equal(65001, bom.CodePage);
            Assert.Equal(3, bom.GetPreamble().Length);
            Assert.Equal(1200, Detectar(850, 0xFF, 0xFE, 0x41, 0));
            Assert.Equal(1201, Detectar(850, 0xFE, 0xFF, 0, 0x41));
            // 0xC3 0xB1 is a valid two-byte UTF-8 sequence, so UTF-8 is chosen.
            Assert.Equal(65001, Detectar(850, 0x41, 0xC3, 0xB1));
            // 0xA4 0xC4 is not valid UTF-8, and the next line shows the result follows whatever
            // OEM page is passed in.
            Assert.Equal(850, Detectar(850, 0x41, 0xA4, 0xC4));
            Assert.Equal(437, Detectar(437, 0x41, 0xA4, 0xC4));
            Assert.Equal(1252, Detectar(850, 0x41, 0xF1, 0x61, 0xE9, 0xA4));
            // Plain ASCII and a lone 0x80 both give 1252, not the OEM page.
            Assert.Equal(1252, Detectar(850, 0x41, 0x42));
            Assert.Equal(1252, Detectar(850, 0x41, 0x80));
        }

        static Impresor Nuevo(Config cfg, string linea)
        {
            // Builds an Impresor over a single line with the generic monospace font at size 10.
            return new Impresor(new List<string> { linea }, "informe.txt", cfg, FontFamily.GenericMonospace.Name, 10f);
        }

        [Fact]
        public void ImpresorSaltosYEncabezado()
        {
            // With a default Config each form feed starts a new page, so "a\fb\fc" prints as 3
            // pages.
            Impresor con = Nuevo(new Config(), "a\fb\fc");
            Assert.Equal(3, PruebasTrabajos.Paginas(con.Documento));
            Impresor sin = Nuevo(new Config() { SaltoPaginaFF = false, EncabezadoImpresion = false }, "a\fb\fc");
            Assert.Equal(1, PruebasTrabajos.Paginas(sin.Documento));
            // Two lines of each page are the header's.
            FieldInfo porPagina = typeof(Impresor).GetField("lineasPorPagina", BindingFlags.Instance | BindingFlags.NonPublic);
            // The header costs two lines per page: with the header on, lineasPorPagina is two less
            // than without it.
            Assert.Equal((int)porPagina.GetValue(sin) - 2, (int)porPagina.GetValue(con));
        }

        [Fact]
        public void BuscarDaLaVueltaYAvisa()
        {
            // "ALFA" starts at offset 10, after "alfa beta\n".
            File.WriteAllText("vuelta.txt", "alfa beta\nALFA\n");
            using (VentanaPrincipal v = PruebasTrabajos.Ventana(null, "vuelta.txt"))
            {
                RichTextBox txt = PruebasTrabajos.Texto(v);
                PruebasTrabajos.CajaBuscar(v).Text = "alfa";
                // Searching backwards from the start wraps round to the last match, and the
                // case-blind match finds "ALFA" at 10.
                PruebasTrabajos.Elemento(v, "Anterior").PerformClick();
                Assert.Equal(10, txt.SelectionStart);
                // Searching forward from 10 wraps round to 0, and the next search backwards wraps
                // round to 10 again.
                PruebasTrabajos.Elemento(v, "Siguiente (F3)").PerformClick();
                Assert.Equal(0, txt.SelectionStart);
                PruebasTrabajos.Elemento(v, "Buscar anterior").PerformClick();
                Assert.Equal(10, txt.SelectionStart);
                PruebasTrabajos.CajaBuscar(v).Text = "zeta";
                PruebasTrabajos.Elemento(v, "Buscar siguiente").PerformClick();
                Assert.Contains("No se encontró: zeta", PruebasTrabajos.Estado(v));
                // A failed search reports in the status bar and leaves the last selection where it
                // was.
                Assert.Equal(10, txt.SelectionStart);
            }
        }
    }
}
