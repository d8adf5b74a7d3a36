/*
 * Runs each viewer job end to end through a VentanaPrincipal built from parsed arguments, the way
 * Program.Main builds one. Each test first writes its input file to the working directory, opens a
 * window with Ventana, and then works it only through its controls: it clicks menu and toolbar
 * items by their text, types into the search box, and sends keys through Tecla. It then reads back
 * the RichTextBox, the status bar and the window title. Private members such as CrearImpresor,
 * OnDragDrop and Main are reached by reflection. Printing is checked by counting pages in memory
 * with Paginas, and once by printing to a real queue.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// A null cfg becomes a new Config, so the window gets default settings and nothing read
        /// from the settings file.
        /// </summary>
        internal static VentanaPrincipal Ventana(Config cfg, params string[] args)
        {
            VentanaPrincipal v = new VentanaPrincipal(Opciones.Analizar(args), cfg ?? new Config());
            v.Show();
            // Pumps the message queue a few times so work queued while the window is shown has run
            // before the test reads it.
            for (int i = 0; i < 10; i++) Application.DoEvents();
            return v;
        }

        /// <summary>
        /// Single throws unless the form has exactly one RichTextBox.
        /// </summary>
        internal static RichTextBox Texto(Form v) { return v.Controls.OfType<RichTextBox>().Single(); }

        internal static string Estado(Form v)
        {
            // The status items are joined with '|', so a test can anchor the end of one item, as
            // in "Codificación: UTF-8|".
            return string.Join("|", v.Controls.OfType<StatusStrip>().Single().Items.Cast<ToolStripItem>().Select(i => i.Text));
        }

        // The menu item or toolbar button with this text (without '&').
        internal static ToolStripItem Elemento(Form v, string texto)
        {
            // MenuStrip and StatusStrip derive from ToolStrip, so this searches the menu, the
            // toolbars and the status bar. First throws if no item's text matches exactly.
            return v.Controls.OfType<ToolStrip>().SelectMany(t => Todos(t.Items)).First(i => i.Text.Replace("&", "") == texto);
        }

        internal static ToolStripTextBox CajaBuscar(Form v)
        {
            // Throws unless there is exactly one ToolStripTextBox across all the strips.
            return v.Controls.OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripTextBox>()).Single();
        }

        static IEnumerable<ToolStripItem> Todos(ToolStripItemCollection items)
        {
            foreach (ToolStripItem i in items)
            {
                yield return i;
                // Walks submenus depth first, each parent before its children, so an item in a
                // nested submenu can be found too.
                if (i is ToolStripMenuItem) foreach (ToolStripItem s in Todos(((ToolStripMenuItem)i).DropDownItems)) yield return s;
            }
        }

        // The form's own key handling: KeyDown (KeyPreview) and the menu shortcuts.
        internal static void Tecla(Form v, Keys k)
        {
            // 0x100 is WM_KEYDOWN, and the key code goes in wParam.
            Message m = Message.Create(v.Handle, 0x100, (IntPtr)(int)k, IntPtr.Zero);
            // ProcessCmdKey returns true when a menu shortcut took the key. Only if none did is
            // KeyDown raised through OnKeyDown, as for a key no shortcut handles.
            if (!(bool)typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, new object[] { m, k }))
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, new object[] { new KeyEventArgs(k) });
        }

        /// <summary>
        /// Counts pages without a printer: the preview controller draws each page in memory. The
        /// document keeps this controller after the call.
        /// </summary>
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
            // The bytes are code page 850 with CRLF endings. "Año\r\n" is 5 bytes and "Línea
            // ─\r\n" is 9, so the status expects 14 bytes.
            File.WriteAllBytes("informe.txt", Encoding.GetEncoding(850).GetBytes("Año\r\nLínea ─\r\n"));
            using (VentanaPrincipal v = Ventana(null, "informe.txt", "/t:X"))
            {
                // The text box shows the lines with '\n' alone.
                Assert.Equal("Año\nLínea ─\n", Texto(v).Text);
                Assert.Equal("X - informe.txt - Visor ASCII", v.Text);
                string estado = Estado(v);
                Assert.Contains("2 líneas", estado);
                // With no /e switch the encoding is detected, and the status marks it "(auto)".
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
                // The expected text has no BOM character at its start.
                Assert.Equal("Línea con BOM\n", Texto(v).Text);
                Assert.Contains("Codificación: UTF-8 (auto)", Estado(v));
            }
        }

        [Fact]
        public void ImprimirDesdeLaVentana()
        {
            // The form feed after "dos" ends the first page. Twenty tabs at eight columns each
            // plus the final x make 161 columns, more than the 120 x's.
            File.WriteAllText("largo.txt", "uno\ndos\fTres\n" + new string('x', 120) + "\n" + new string('\t', 20) + "x\n");
            using (VentanaPrincipal v = Ventana(null, "largo.txt"))
            {
                // What Vista previa and Imprimir hand to their dialogs.
                Impresor imp = (Impresor)typeof(VentanaPrincipal).GetMethod("CrearImpresor", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                Assert.True(imp.Documento.DefaultPageSettings.Landscape);
                Assert.Equal(2, Paginas(imp.Documento));
                // The font fits the longest line with its tabs expanded.
                Assert.True((int)typeof(Impresor).GetField("colsPorLinea", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(imp) >= 161);
                // The preview window prints its document again: the same pages.
                Assert.Equal(2, Paginas(imp.Documento));
            }
        }

        [Fact]
        public void AyudaDeLineaDeComandos()
        {
            // Each help switch is accepted, including the upper-case "/AYUDA".
            foreach (string a in new[] { "/?", "/h", "-help", "/AYUDA" }) Assert.True(Opciones.Analizar(new[] { a }).Ayuda, a);
            Assert.Contains("/pr:", Opciones.TextoAyuda());
        }

        [Fact]
        public void ElegirCodificacion()
        {
            File.WriteAllBytes("cod.txt", new byte[] { 0x43, 0x61, 0xA4, 0x61 });
            using (VentanaPrincipal v = Ventana(null, "cod.txt", "/e:1252"))
            {
                // With /e:1252 the byte 0xA4 shows as '¤'. After the status bar item is clicked,
                // the same bytes read "Caña".
                Assert.Equal("Ca¤a", Texto(v).Text);
                Assert.Contains("Codificación: Windows-1252|", Estado(v));
                Assert.True(((ToolStripMenuItem)Elemento(v, "Windows-1252 (ANSI)")).Checked);
                Elemento(v, "Codificación: Windows-1252").PerformClick();
                Assert.Equal("Caña", Texto(v).Text);
                Elemento(v, "UTF-8").PerformClick();
                Assert.Contains("Codificación: UTF-8|", Estado(v));
                // Choosing Automática goes back to detection, which picks 850 here, and the check
                // mark moves off UTF-8.
                Elemento(v, "Automática").PerformClick();
                Assert.Contains("Codificación: DOS 850 (auto)", Estado(v));
                Assert.True(((ToolStripMenuItem)Elemento(v, "Automática")).Checked);
                Assert.False(((ToolStripMenuItem)Elemento(v, "UTF-8")).Checked);
            }
        }

        [Fact]
        public void AbrirOtroArchivo()
        {
            File.WriteAllText("otro.txt", "uno");
            using (VentanaPrincipal v = Ventana(null))
            {
                // Drops the file onto the form by calling the protected OnDragDrop with a FileDrop
                // payload.
                DataObject d = new DataObject(DataFormats.FileDrop, new[] { "otro.txt" });
                typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, new object[] { new DragEventArgs(d, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                Assert.Equal("uno", Texto(v).Text);
                // The file changes on disk, and Recargar must read it again.
                File.WriteAllText("otro.txt", "dos");
                Elemento(v, "Recargar").PerformClick();
                Assert.Equal("dos", Texto(v).Text);
            }
        }

        [Fact]
        public void Buscar()
        {
            File.WriteAllText("buscar.txt", "alfa beta\nALFA\n");
            using (VentanaPrincipal v = Ventana(null, "buscar.txt"))
            {
                // The search is case-blind: "Alfa" selects the first four characters at 0.
                CajaBuscar(v).Text = "Alfa";
                Elemento(v, "Siguiente (F3)").PerformClick();
                Assert.Equal(0, Texto(v).SelectionStart);
                Assert.Equal(4, Texto(v).SelectionLength);
                // F3 goes through the form's key handling and moves to the next match at 10.
                Tecla(v, Keys.F3);
                Assert.Equal(10, Texto(v).SelectionStart);
            }
        }

        [Fact]
        public void IrALinea()
        {
            File.WriteAllText("lineas.txt", "a\nb\nc");
            using (VentanaPrincipal v = Ventana(null, "lineas.txt", "/g:2"))
                Assert.Contains("Lín 2, Col 1", Estado(v));
            // A line past the end goes to the last line, 3.
            using (VentanaPrincipal v = Ventana(null, "lineas.txt", "/g:99"))
                Assert.Contains("Lín 3, Col 1", Estado(v));
            // With word wrap the number counts the file's lines, not the wrapped rows.
            File.WriteAllText("lineas.txt", new string('a', 500) + "\nb\nc");
            using (VentanaPrincipal v = Ventana(null, "lineas.txt", "/g:2", "/w"))
                Assert.Equal(501, Texto(v).SelectionStart);
        }

        [Fact]
        public void FuenteYVista()
        {
            File.WriteAllText("vista.txt", "texto");
            // The background colour is accepted with a leading '#'.
            using (VentanaPrincipal v = Ventana(new Config() { ColorFondo = "#102030" }, "vista.txt", "/f:20", "/w"))
            {
                RichTextBox txt = Texto(v);
                Assert.Equal(20f, txt.Font.Size);
                Assert.True(txt.WordWrap);
                Assert.Equal(System.Drawing.Color.FromArgb(0x10, 0x20, 0x30).ToArgb(), txt.BackColor.ToArgb());
                // Twenty A+ clicks from 20 stop at 36. Tamaño normal then gives 10, and ten
                // reductions from 10 stop at 6.
                for (int i = 0; i < 20; i++) Elemento(v, "A+").PerformClick();
                Assert.Equal(36f, txt.Font.Size);
                Elemento(v, "Tamaño normal").PerformClick();
                Assert.Equal(10f, txt.Font.Size);
                for (int i = 0; i < 10; i++) Elemento(v, "Reducir tamaño").PerformClick();
                Assert.Equal(6f, txt.Font.Size);
                Elemento(v, "Ajuste de línea").PerformClick();
                Assert.False(txt.WordWrap);
            }
        }

        [Fact]
        public void CopiarYSeleccionarTodo()
        {
            File.WriteAllText("copiar.txt", "copia\nesto");
            using (VentanaPrincipal v = Ventana(null, "copiar.txt"))
            {
                Elemento(v, "Seleccionar todo").PerformClick();
                Assert.Equal(Texto(v).Text, Texto(v).SelectedText);
                Elemento(v, "Copiar").PerformClick();
                Assert.Equal("copia\nesto", Clipboard.GetText());
            }
        }

        [Fact]
        public void PosicionDelCursor()
        {
            File.WriteAllText("cursor.txt", "uno\ndos\n");
            using (VentanaPrincipal v = Ventana(null, "cursor.txt"))
            {
                Texto(v).Select(6, 0);
                Assert.Contains("Lín 2, Col 3", Estado(v));
            }
        }

        [Fact]
        public void ImprimirYSalir()
        {
            // Main is private, so reflection calls it with the arguments the command line would
            // give.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            File.WriteAllText("imprimir.txt", "para la impresora\n");
            // "/p" without a file returns exit code 1 and prints nothing.
            Assert.Equal(1, main.Invoke(null, new object[] { new[] { "/p" } }));
            // The CUPS PDF queue (the printer's stand-in) writes each job into $HOME/PDF.
            string pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            // Counts the files already in the folder, so only a new job counts.
            int antes = Directory.Exists(pdf) ? Directory.GetFiles(pdf).Length : 0;
            Assert.Equal(0, main.Invoke(null, new object[] { new[] { "imprimir.txt", "/pr:PDF" } }));
            // Polls every 100 ms, up to 300 times (30 seconds), until a new file appears.
            for (int i = 0; i < 300 && (!Directory.Exists(pdf) || Directory.GetFiles(pdf).Length == antes); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(antes + 1, Directory.GetFiles(pdf).Length);
        }

        [Fact]
        public void ArchivoDeConfiguracion()
        {
            // Settings the test expects the window to take from the file, with values that differ
            // from those other tests use.
            File.WriteAllText(Config.Ruta, "[Visor]\nTamFuente=14\nAjuste=1\nMaximizada=0\nAncho=640\nAlto=480\n");
            using (VentanaPrincipal v = Ventana(Config.Cargar()))
            {
                Assert.Equal(14f, Texto(v).Font.Size);
                Assert.True(Texto(v).WordWrap);
                Elemento(v, "A+").PerformClick();
                v.Width = 700;
                // Closing the window must save the settings: the size after A+ (15) and the new
                // width. Alto stays 480 because the test never changed it.
                v.Close();
            }
            Config c = Config.Cargar();
            Assert.Equal(15, c.TamFuente);
            Assert.True(c.Ajuste);
            Assert.Equal(700, c.Ancho);
            Assert.Equal(480, c.Alto);
            File.Delete(Config.Ruta);
        }

        [Fact]
        public void Cerrar()
        {
            // "/noesc" stops Escape from closing the window, but the Cerrar item still closes and
            // disposes it.
            using (VentanaPrincipal v = Ventana(null, "/noesc"))
            {
                Tecla(v, Keys.Escape);
                Assert.True(v.Visible);
                Elemento(v, "Cerrar").PerformClick();
                Assert.True(v.IsDisposed);
            }
            using (VentanaPrincipal v = Ventana(null))
            {
                // Escape does not close the window while the search box has focus, but it does
                // once the text box has focus.
                CajaBuscar(v).Focus();
                Tecla(v, Keys.Escape);
                Assert.False(v.IsDisposed);
                Texto(v).Focus();
                Tecla(v, Keys.Escape);
                Assert.True(v.IsDisposed);
            }
            using (VentanaPrincipal v = Ventana(null))
            {
                Elemento(v, "Salir").PerformClick();
                Assert.True(v.IsDisposed);
            }
        }
    }
}
