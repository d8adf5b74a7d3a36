/*
 * Shows a text file read-only in a Windows Forms window, with encoding choice, font zoom, search,
 * go-to-line and printing. Abrir reads the whole file into a byte array and picks an encoding,
 * either forced from op.Codificacion or detected by Lector. Decodificar turns those bytes into the
 * line list used for counting and printing, and into the text shown in the RichTextBox. Changing
 * the encoding decodes the same bytes again without rereading the file. Each print action builds a
 * fresh Impresor from the current lines, and size, font and wrap settings go back into cfg when
 * the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace Ascii.VisorTXT
{
    // Ventana principal del visor
    internal class VentanaPrincipal : Form
    {
        /// <summary>
        /// Command-line options. CambiarCodificacion writes op.Codificacion, so a later Abrir or
        /// Recargar decodes with the encoding last picked in the menu.
        /// </summary>
        readonly Opciones op;
        /// <summary>
        /// Settings object that this form also updates: AplicarFuente, the wrap toggle and
        /// GuardarConfig write into it, and cfg.Guardar persists it on close.
        /// </summary>
        readonly Config cfg;

        RichTextBox txt;
        StatusStrip barraEstado;
        ToolStripStatusLabel lblPos, lblLineas, lblCod, lblTam, lblInfo;
        ToolStrip barraHerr;
        ToolStripTextBox cajaBuscar;
        MenuStrip menu;
        ToolStripMenuItem mnuCodAuto, mnuCod437, mnuCod850, mnuCod1252, mnuCodUtf8, mnuAjuste;

        // Estado del archivo actual
        string rutaArchivo;
        /// <summary>
        /// Raw file bytes, kept after loading so a new encoding can be applied without reopening
        /// the file. It is null until a file opens, which is how the print paths and
        /// CambiarCodificacion tell that nothing is loaded.
        /// </summary>
        byte[] datos;
        Encoding codActual;
        /// <summary>
        /// True when the encoding was chosen explicitly rather than detected. It decides the
        /// "(auto)" suffix in the status bar and which encoding menu item is checked.
        /// </summary>
        bool codForzada;
        /// <summary>
        /// Logical lines of the file, without the page-break markers shown in the box; they give
        /// the line count and are what gets printed.
        /// </summary>
        List<string> lineas = new List<string>();
        /// <summary>
        /// Owned by this form: each AplicarFuente call disposes the previous font only after the
        /// box has switched to the new one.
        /// </summary>
        Font fuenteActual;
        /// <summary>
        /// Null until the page setup dialog is confirmed. From then on, every print job reuses
        /// these settings instead of choosing the orientation from line length.
        /// </summary>
        PageSettings pagina;

        public VentanaPrincipal(Opciones op, Config cfg)
        {
            this.op = op;
            this.cfg = cfg;
            Text = "Visor ASCII";
            StartPosition = FormStartPosition.CenterScreen;
            Width = cfg.Ancho;
            Height = cfg.Alto;
            if (cfg.Maximizada) WindowState = FormWindowState.Maximized;
            KeyPreview = true;
            AllowDrop = true;
            Icon = SystemIcons.Application;
            // The generic application icon set just above stays in place when the executable's own
            // icon cannot be extracted.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            ConstruirMenu();
            ConstruirBarraHerramientas();
            ConstruirEditor();
            ConstruirBarraEstado();

            // The fill control is added first and the menu last because WinForms docks controls
            // from the end of the collection backwards. The menu, status bar and toolbar claim
            // their edges before the text box takes the remaining space.
            Controls.Add(txt);
            Controls.Add(barraHerr);
            Controls.Add(barraEstado);
            Controls.Add(menu);
            MainMenuStrip = menu;

            // Fuente inicial
            int tam = op.TamFuente >= 6 && op.TamFuente <= 36 ? op.TamFuente : cfg.TamFuente;
            // A size given on the command line wins only when it lies between 6 and 36; otherwise
            // the saved size is used. AplicarFuente clamps to that same range anyway.
            AplicarFuente(cfg.Fuente, tam);

            // The command-line wrap switch is written into cfg, so it is also saved on close;
            // without the switch the saved choice stands.
            if (op.Ajuste) cfg.Ajuste = true;
            mnuAjuste.Checked = cfg.Ajuste;
            txt.WordWrap = cfg.Ajuste;

            // Arrastrar y soltar archivos
            DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // When several files are dropped, only the first one is opened.
            DragDrop += (s, e) => { string[] f = (string[])e.Data.GetData(DataFormats.FileDrop); if (f.Length > 0) Abrir(f[0]); };
            KeyDown += Ventana_KeyDown;

            FormClosing += (s, e) => GuardarConfig();
            // The command-line file opens only once the window is visible. The jump to a line
            // follows it so it works on the loaded text; a line number of 0 or less means no jump.
            Shown += (s, e) =>
            {
                if (op.Archivo != null) Abrir(op.Archivo);
                if (op.IrALinea > 0) IrALinea(op.IrALinea);
                txt.Focus();
            };
        }

        #region Construcción de la interfaz

        /// <summary>
        /// Builds the four menus; each item's handler calls a method of this form, so menu, toolbar
        /// and keyboard all share the same code paths.
        /// </summary>
        void ConstruirMenu()
        {
            menu = new MenuStrip();

            ToolStripMenuItem mArchivo = new ToolStripMenuItem("&Archivo");
            mArchivo.DropDownItems.Add(Item("&Abrir...", Keys.Control | Keys.O, delegate { DialogoAbrir(); }));
            mArchivo.DropDownItems.Add(Item("&Recargar", Keys.F5, delegate { Recargar(); }));
            mArchivo.DropDownItems.Add(new ToolStripSeparator());
            mArchivo.DropDownItems.Add(Item("Configurar &página...", Keys.None, delegate { ConfigurarPagina(); }));
            mArchivo.DropDownItems.Add(Item("&Vista previa de impresión...", Keys.Control | Keys.Shift | Keys.P, delegate { VistaPrevia(); }));
            mArchivo.DropDownItems.Add(Item("&Imprimir...", Keys.Control | Keys.P, delegate { Imprimir(); }));
            mArchivo.DropDownItems.Add(new ToolStripSeparator());
            mArchivo.DropDownItems.Add(Item("&Salir", Keys.Alt | Keys.F4, delegate { Close(); }));

            ToolStripMenuItem mEdicion = new ToolStripMenuItem("&Edición");
            mEdicion.DropDownItems.Add(Item("&Copiar", Keys.Control | Keys.C, delegate { txt.Copy(); }));
            mEdicion.DropDownItems.Add(Item("Seleccionar &todo", Keys.Control | Keys.E, delegate { txt.SelectAll(); }));
            mEdicion.DropDownItems.Add(new ToolStripSeparator());
            // Ctrl+F only moves focus to the toolbar search box and selects its text; Enter there
            // runs the search.
            mEdicion.DropDownItems.Add(Item("&Buscar...", Keys.Control | Keys.F, delegate { cajaBuscar.Focus(); cajaBuscar.SelectAll(); }));
            mEdicion.DropDownItems.Add(Item("Buscar &siguiente", Keys.F3, delegate { Buscar(true); }));
            mEdicion.DropDownItems.Add(Item("Buscar &anterior", Keys.Shift | Keys.F3, delegate { Buscar(false); }));
            mEdicion.DropDownItems.Add(Item("&Ir a línea...", Keys.Control | Keys.G, delegate { DialogoIrALinea(); }));

            ToolStripMenuItem mVer = new ToolStripMenuItem("&Ver");
            ToolStripMenuItem mCod = new ToolStripMenuItem("&Codificación");
            // The encoding items are not auto-checked. MarcarCodificacion sets their check marks
            // from codForzada and the current code page after every change.
            mnuCodAuto = ItemCheck("&Automática", delegate { CambiarCodificacion("auto"); });
            mnuCod437 = ItemCheck("DOS &437 (Estados Unidos)", delegate { CambiarCodificacion("437"); });
            mnuCod850 = ItemCheck("DOS &850 (Latino / Multilingüe)", delegate { CambiarCodificacion("850"); });
            mnuCod1252 = ItemCheck("&Windows-1252 (ANSI)", delegate { CambiarCodificacion("1252"); });
            mnuCodUtf8 = ItemCheck("&UTF-8", delegate { CambiarCodificacion("utf8"); });
            mCod.DropDownItems.AddRange(new ToolStripItem[] { mnuCodAuto, new ToolStripSeparator(), mnuCod437, mnuCod850, mnuCod1252, mnuCodUtf8 });
            mVer.DropDownItems.Add(mCod);
            mVer.DropDownItems.Add(new ToolStripSeparator());
            mVer.DropDownItems.Add(Item("&Fuente...", Keys.None, delegate { DialogoFuente(); }));
            mVer.DropDownItems.Add(Item("A&umentar tamaño", Keys.Control | Keys.Add, delegate { Zoom(1); }));
            mVer.DropDownItems.Add(Item("&Reducir tamaño", Keys.Control | Keys.Subtract, delegate { Zoom(-1); }));
            // Resets to 10 points but keeps the current font family.
            mVer.DropDownItems.Add(Item("Tamaño &normal", Keys.Control | Keys.D0, delegate { AplicarFuente(fuenteActual.Name, 10); }));
            mVer.DropDownItems.Add(new ToolStripSeparator());
            // Toggles the wrap setting in cfg and mirrors it to the check mark and the box, so the
            // choice is saved on close.
            mnuAjuste = ItemCheck("Ajuste de &línea", delegate
            {
                cfg.Ajuste = !cfg.Ajuste;
                mnuAjuste.Checked = cfg.Ajuste;
                txt.WordWrap = cfg.Ajuste;
            });
            mVer.DropDownItems.Add(mnuAjuste);

            ToolStripMenuItem mAyuda = new ToolStripMenuItem("A&yuda");
            mAyuda.DropDownItems.Add(Item("&Parámetros de línea de comandos", Keys.F1, delegate { MessageBox.Show(this, Opciones.TextoAyuda(), "VisorTXT - Parámetros", MessageBoxButtons.OK, MessageBoxIcon.Information); }));
            mAyuda.DropDownItems.Add(Item("&Acerca de...", Keys.None, delegate { MessageBox.Show(this, "VisorTXT 1.0\nVisor de archivos de texto para el software ASCII.\n\nEMPRESA DE EJEMPLO LTDA\n\nConfiguración: " + Config.Ruta, "Acerca de VisorTXT", MessageBoxButtons.OK, MessageBoxIcon.Information); }));

            menu.Items.AddRange(new ToolStripItem[] { mArchivo, mEdicion, mVer, mAyuda });
        }

        /// <summary>
        /// Creates a menu item wired to h; Keys.None means no shortcut is assigned or shown.
        /// </summary>
        static ToolStripMenuItem Item(string texto, Keys atajo, EventHandler h)
        {
            ToolStripMenuItem m = new ToolStripMenuItem(texto, null, h);
            if (atajo != Keys.None) { m.ShortcutKeys = atajo; m.ShowShortcutKeys = true; }
            return m;
        }

        /// <summary>
        /// Checked is left for the code to set, so clicking does not flip the mark by itself.
        /// </summary>
        static ToolStripMenuItem ItemCheck(string texto, EventHandler h)
        {
            return new ToolStripMenuItem(texto, null, h) { CheckOnClick = false };
        }

        /// <summary>
        /// The toolbar repeats the main file, print, zoom and search actions, and holds the search
        /// box that Buscar reads.
        /// </summary>
        void ConstruirBarraHerramientas()
        {
            barraHerr = new ToolStrip();
            barraHerr.GripStyle = ToolStripGripStyle.Hidden;
            barraHerr.Items.Add(Boton("Abrir", delegate { DialogoAbrir(); }));
            barraHerr.Items.Add(Boton("Recargar", delegate { Recargar(); }));
            barraHerr.Items.Add(new ToolStripSeparator());
            barraHerr.Items.Add(Boton("Imprimir", delegate { Imprimir(); }));
            barraHerr.Items.Add(Boton("Vista previa", delegate { VistaPrevia(); }));
            barraHerr.Items.Add(new ToolStripSeparator());
            barraHerr.Items.Add(Boton("A+", delegate { Zoom(1); }));
            barraHerr.Items.Add(Boton("A-", delegate { Zoom(-1); }));
            barraHerr.Items.Add(new ToolStripSeparator());
            barraHerr.Items.Add(new ToolStripLabel("Buscar:"));
            cajaBuscar = new ToolStripTextBox();
            cajaBuscar.Width = 220;
            // Enter searches forward and Shift+Enter backward, while Escape returns focus to the
            // text. SuppressKeyPress keeps the key out of the box, and the form's Escape handler
            // skips closing while this box has focus.
            cajaBuscar.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter) { Buscar(!e.Shift); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { txt.Focus(); e.Handled = true; e.SuppressKeyPress = true; }
            };
            barraHerr.Items.Add(cajaBuscar);
            barraHerr.Items.Add(Boton("Siguiente (F3)", delegate { Buscar(true); }));
            barraHerr.Items.Add(Boton("Anterior", delegate { Buscar(false); }));
            barraHerr.Items.Add(new ToolStripSeparator());
            barraHerr.Items.Add(Boton("Cerrar", delegate { Close(); }));
        }

        static ToolStripButton Boton(string texto, EventHandler h)
        {
            ToolStripButton b = new ToolStripButton(texto, null, h);
            b.DisplayStyle = ToolStripItemDisplayStyle.Text;
            return b;
        }

        /// <summary>
        /// The box starts read-only with wrap off; the constructor then applies cfg.Ajuste, and the
        /// colours come from cfg, falling back to black on white.
        /// </summary>
        void ConstruirEditor()
        {
            txt = new RichTextBox();
            txt.Dock = DockStyle.Fill;
            txt.ReadOnly = true;
            txt.DetectUrls = false;
            // The selection stays visible while focus is in the search box, so a found match
            // remains highlighted.
            txt.HideSelection = false;
            txt.WordWrap = false;
            txt.ScrollBars = RichTextBoxScrollBars.Both;
            txt.BorderStyle = BorderStyle.None;
            txt.BackColor = ColorDesde(cfg.ColorFondo, Color.White);
            txt.ForeColor = ColorDesde(cfg.ColorTexto, Color.Black);
            txt.SelectionChanged += delegate { ActualizarPosicion(); };
            // Ctrl plus wheel zooms by exactly one point per event, up or down by the sign of
            // Delta.
            txt.MouseWheel += delegate (object s, MouseEventArgs e)
            {
                if ((ModifierKeys & Keys.Control) == Keys.Control) Zoom(e.Delta > 0 ? 1 : -1);
            };
        }

        /// <summary>
        /// Parses "RRGGBB" with an optional leading '#': "#1E90FF" gives red 0x1E, green 0x90 and
        /// blue 0xFF. Null or empty text, fewer than six characters or non-hex digits fall back to
        /// pred, and characters after the sixth are ignored.
        /// </summary>
        static Color ColorDesde(string hex, Color pred)
        {
            try
            {
                if (string.IsNullOrEmpty(hex)) return pred;
                hex = hex.TrimStart('#');
                return Color.FromArgb(
                    int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber),
                    int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber),
                    int.Parse(hex.Substring(4, 2), NumberStyles.HexNumber));
            }
            catch { return pred; }
        }

        void ConstruirBarraEstado()
        {
            barraEstado = new StatusStrip();
            lblPos = new ToolStripStatusLabel("Lín 1, Col 1");
            lblPos.AutoSize = false; lblPos.Width = 140; lblPos.TextAlign = ContentAlignment.MiddleLeft;
            lblLineas = new ToolStripStatusLabel("0 líneas");
            lblLineas.AutoSize = false; lblLineas.Width = 110; lblLineas.TextAlign = ContentAlignment.MiddleLeft;
            lblCod = new ToolStripStatusLabel();
            lblCod.AutoSize = false; lblCod.Width = 215; lblCod.TextAlign = ContentAlignment.MiddleLeft;
            // Clicking the encoding label switches to "oem" when the current encoding is code page
            // 1252, and to "1252" in every other case, including when nothing is loaded.
            lblCod.Click += delegate { CambiarCodificacion(codActual != null && codActual.CodePage == 1252 ? "oem" : "1252"); };
            lblCod.ToolTipText = "Clic para alternar entre DOS y Windows";
            lblTam = new ToolStripStatusLabel();
            lblTam.AutoSize = false; lblTam.Width = 110; lblTam.TextAlign = ContentAlignment.MiddleLeft;
            lblInfo = new ToolStripStatusLabel();
            // Spring lets the info label take whatever width the fixed-size labels leave.
            lblInfo.Spring = true; lblInfo.TextAlign = ContentAlignment.MiddleLeft;
            barraEstado.Items.AddRange(new ToolStripItem[] { lblPos, lblLineas, lblCod, lblTam, lblInfo });
        }

        #endregion

        #region Apertura y visualización

        /// <summary>
        /// Loads the whole file into memory and displays it. A missing path only shows a warning
        /// and leaves the current file untouched. The encoding comes from op.Codificacion when
        /// Lector.ObtenerCodificacion returns one; otherwise Lector.Detectar chooses it from the
        /// bytes.
        /// </summary>
        public void Abrir(string ruta)
        {
            // The shown file's path and bytes are put back if this read fails.
            string rutaAnterior = rutaArchivo; byte[] datosAnteriores = datos;
            try
            {
                if (!File.Exists(ruta))
                {
                    MessageBox.Show(this, "No se encuentra el archivo:\n" + ruta, "VisorTXT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                rutaArchivo = Path.GetFullPath(ruta);
                // ReadWrite and Delete sharing let the file be read even while another program
                // holds it open for writing or deleting.
                using (FileStream fs = new FileStream(rutaArchivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    datos = new byte[fs.Length];
                    int n = 0;
                    // Read may return fewer bytes than asked, so the loop keeps reading until the
                    // array is full; it stops early if Read returns 0.
                    while (n < datos.Length)
                    {
                        int r = fs.Read(datos, n, datos.Length - n);
                        if (r <= 0) break;
                        n += r;
                    }
                }
                Encoding ecod = Lector.ObtenerCodificacion(op.Codificacion, cfg.OemPredeterminado);
                codForzada = (ecod != null);
                codActual = ecod ?? Lector.Detectar(datos, cfg.OemPredeterminado);
                Decodificar();
                ActualizarTitulo();
                lblInfo.Text = rutaArchivo;
            }
            catch (Exception ex)
            {
                rutaArchivo = rutaAnterior; datos = datosAnteriores;
                MessageBox.Show(this, "No fue posible leer el archivo:\n" + ruta + "\n\n" + ex.Message, "VisorTXT", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Converts datos with codActual into both the line list and the displayed text, then
        /// refreshes the status labels, menu checks and caret position.
        /// </summary>
        void Decodificar()
        {
            // The BOM that Lector.Detectar leaves in the array is skipped when the data starts with
            // the encoding's preamble.
            byte[] bom = codActual.GetPreamble();
            // For UTF-8 the preamble is EF BB BF. Data starting with those three bytes gives ini =
            // 3, while data that differs in any of them, or is shorter than three bytes, gives ini
            // = 0.
            int ini = bom.Length;
            for (int i = 0; i < bom.Length; i++) if (i >= datos.Length || datos[i] != bom[i]) ini = 0;
            string texto = codActual.GetString(datos, ini, datos.Length - ini);
            // CRLF is replaced first so it becomes a single break, and only then does a lone CR
            // become LF: "a\r\nb\rc" ends up as "a\nb\nc".
            texto = texto.Replace("\r\n", "\n").Replace('\r', '\n');
            lineas = new List<string>(texto.Split('\n'));
            // A final line break would leave an empty last item: "a\nb\n" splits into "a", "b", ""
            // and counts as 2 lines. An empty file yields no lines at all.
            if (lineas.Count > 0 && lineas[lineas.Count - 1].Length == 0) lineas.RemoveAt(lineas.Count - 1);

            // Representación con saltos de página (ASCII 12) visibles
            string mostrar = cfg.SaltoPaginaFF
                ? texto.Replace("\f", "\n" + new string('─', 40) + " [salto de página] " + new string('─', 40) + "\n")
                : texto;

            // The caret offset is kept across reloads and encoding changes, clamped to the new
            // text length so it cannot point past the end.
            int sel = txt.SelectionStart;
            txt.SuspendLayout();
            txt.Clear();
            txt.Text = mostrar;
            txt.SelectionStart = Math.Min(sel, txt.TextLength);
            txt.SelectionLength = 0;
            txt.ResumeLayout();

            // The count is formatted with the current culture's group separators, such as 12,345
            // in English.
            lblLineas.Text = lineas.Count.ToString("N0", CultureInfo.CurrentCulture) + " líneas";
            lblCod.Text = "Codificación: " + Lector.NombreCodificacion(codActual) + (codForzada ? "" : " (auto)");
            lblTam.Text = FormatoTamano(datos.LongLength);
            MarcarCodificacion();
            ActualizarPosicion();
        }

        /// <summary>
        /// Uses binary units: 1536 bytes gives "1.5 KB" and 3145728 gives "3.00 MB", with
        /// separators from the current culture. Anything under 1024 is shown as a plain byte count.
        /// </summary>
        static string FormatoTamano(long b)
        {
            if (b < 1024) return b + " bytes";
            if (b < 1024L * 1024L) return (b / 1024.0).ToString("N1") + " KB";
            return (b / (1024.0 * 1024.0)).ToString("N2") + " MB";
        }

        /// <summary>
        /// Rereads the file from disk with the encoding in op.Codificacion; does nothing when no
        /// file has been opened.
        /// </summary>
        void Recargar()
        {
            if (rutaArchivo != null) Abrir(rutaArchivo);
        }

        void DialogoAbrir()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Abrir archivo de texto";
                dlg.Filter = "Archivos de texto (*.txt;*.prn;*.lst;*.rep;*.log)|*.txt;*.prn;*.lst;*.rep;*.log|Todos los archivos (*.*)|*.*";
                // The dialog starts in the current file's folder when one is open.
                if (rutaArchivo != null) dlg.InitialDirectory = Path.GetDirectoryName(rutaArchivo);
                if (dlg.ShowDialog(this) == DialogResult.OK) Abrir(dlg.FileName);
            }
        }

        /// <summary>
        /// A title option "Informe" and file C:\x\ventas.txt give "Informe - ventas.txt - Visor
        /// ASCII".
        /// </summary>
        void ActualizarTitulo()
        {
            string prefijo = (op.Titulo != null) ? op.Titulo + " - " : "";
            if (rutaArchivo != null) prefijo += Path.GetFileName(rutaArchivo) + " - ";
            Text = prefijo + "Visor ASCII";
        }

        void CambiarCodificacion(string nombre)
        {
            // With nothing loaded the choice is only stored in op.Codificacion and checked in the
            // menu, so the next Abrir picks it up; Recargar also reuses it because Abrir reads
            // op.Codificacion.
            op.Codificacion = nombre;
            Encoding e = Lector.ObtenerCodificacion(nombre, cfg.OemPredeterminado);
            // When ObtenerCodificacion returns null, the mode counts as automatic and the encoding
            // is detected again from the loaded bytes.
            codForzada = (e != null);
            if (datos == null) { codActual = e; MarcarCodificacion(); return; }
            codActual = e ?? Lector.Detectar(datos, cfg.OemPredeterminado);
            Decodificar();
        }

        /// <summary>
        /// Automatic is checked whenever the encoding was not forced. A forced code page outside
        /// 437, 850, 1252 and 65001 leaves every item unchecked, and a null codActual counts as
        /// page 0.
        /// </summary>
        void MarcarCodificacion()
        {
            mnuCodAuto.Checked = !codForzada;
            int cp = (codActual != null) ? codActual.CodePage : 0;
            mnuCod437.Checked = codForzada && cp == 437;
            mnuCod850.Checked = codForzada && cp == 850;
            mnuCod1252.Checked = codForzada && cp == 1252;
            mnuCodUtf8.Checked = codForzada && cp == 65001;
        }

        #endregion

        #region Fuente, zoom y búsqueda

        /// <summary>
        /// Sizes are clamped to 6–36 points. If the requested family is unavailable, the created
        /// font reports a different Name; Consolas, Lucida Console and Courier New are then tried
        /// in that order, then the generic monospace family. cfg stores the family actually used.
        /// </summary>
        void AplicarFuente(string nombre, int tam)
        {
            if (tam < 6) tam = 6;
            if (tam > 36) tam = 36;
            Font f;
            try { f = new Font(nombre, tam, FontStyle.Regular, GraphicsUnit.Point); }
            catch { f = new Font(FontFamily.GenericMonospace, tam); }
            if (f.Name != nombre)
            {
                f.Dispose();
                string[] pref = new string[] { "Consolas", "Lucida Console", "Courier New" };
                f = null;
                foreach (string p in pref)
                {
                    Font t = new Font(p, tam, FontStyle.Regular, GraphicsUnit.Point);
                    if (t.Name == p) { f = t; break; }
                    t.Dispose();
                }
                if (f == null) f = new Font(FontFamily.GenericMonospace, tam);
            }
            // The box switches to the new font before the old one is disposed, so the control
            // never holds a disposed font.
            Font anterior = fuenteActual;
            fuenteActual = f;
            txt.Font = f;
            if (anterior != null) anterior.Dispose();
            cfg.Fuente = f.Name;
            cfg.TamFuente = tam;
        }

        /// <summary>
        /// The size is truncated before delta is added, so 10.5 points plus 1 gives 11. At 36
        /// points, zooming in has no further effect because AplicarFuente clamps.
        /// </summary>
        void Zoom(int delta)
        {
            AplicarFuente(fuenteActual.Name, (int)fuenteActual.Size + delta);
        }

        void DialogoFuente()
        {
            using (FontDialog dlg = new FontDialog())
            {
                dlg.Font = fuenteActual;
                // Only fixed-pitch fonts are offered, and the chosen size is rounded to whole
                // points.
                dlg.FixedPitchOnly = true;
                dlg.ShowEffects = false;
                dlg.FontMustExist = true;
                if (dlg.ShowDialog(this) == DialogResult.OK) AplicarFuente(dlg.Font.Name, (int)Math.Round(dlg.Font.Size));
            }
        }

        /// <summary>
        /// Searches the displayed text case-insensitively under the current culture and wraps
        /// around at either end. An empty search box just takes focus.
        /// </summary>
        void Buscar(bool adelante)
        {
            string txtBuscar = cajaBuscar.Text;
            if (txtBuscar.Length == 0) { cajaBuscar.Focus(); return; }
            string texto = txt.Text;
            int pos;
            if (adelante)
            {
                // A forward search starts after the current selection, so repeated F3 moves on
                // instead of finding the selected match again. The start is clamped to the text
                // length.
                int ini = txt.SelectionStart + txt.SelectionLength;
                pos = texto.IndexOf(txtBuscar, Math.Min(ini, texto.Length), StringComparison.CurrentCultureIgnoreCase);
                if (pos < 0) pos = texto.IndexOf(txtBuscar, 0, StringComparison.CurrentCultureIgnoreCase);
            }
            else
            {
                // A backward search starts one character before the selection, so the selected
                // match is passed over. At offset 0 it goes straight to the wrap-around search
                // from the end.
                int ini = txt.SelectionStart - 1;
                pos = (ini >= 0) ? texto.LastIndexOf(txtBuscar, ini, StringComparison.CurrentCultureIgnoreCase) : -1;
                if (pos < 0) pos = texto.LastIndexOf(txtBuscar, StringComparison.CurrentCultureIgnoreCase);
            }
            if (pos < 0)
            {
                // A miss leaves the selection as it is. A hit restores the file path in the info
                // label, replacing any earlier not-found message.
                lblInfo.Text = "No se encontró: " + txtBuscar;
                SystemSounds.Beep.Play();
                return;
            }
            txt.Select(pos, txtBuscar.Length);
            txt.ScrollToCaret();
            lblInfo.Text = rutaArchivo;
        }

        void DialogoIrALinea()
        {
            using (Form f = new Form())
            {
                f.Text = "Ir a línea";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false;
                f.ClientSize = new Size(260, 90);
                // The range comes from the box's text, which includes the extra lines added around
                // page-break markers.
                Label etq = new Label() { Text = "Número de línea (1 - " + txt.Lines.Length + "):", Left = 10, Top = 10, Width = 240 };
                NumericUpDown num = new NumericUpDown() { Left = 10, Top = 32, Width = 120, Minimum = 1, Maximum = Math.Max(1, txt.Lines.Length) };
                // The suggested line is the caret's line in the file (not its wrapped row), clamped
                // into the control's 1..max range so setting Value cannot throw.
                num.Value = Math.Min(num.Maximum, Math.Max(1, txt.Text.Substring(0, txt.SelectionStart).Split('\n').Length));
                Button ok = new Button() { Text = "Ir", Left = 140, Top = 30, Width = 50, DialogResult = DialogResult.OK };
                Button cancelar = new Button() { Text = "Cancelar", Left = 195, Top = 30, Width = 60, DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { etq, num, ok, cancelar });
                f.AcceptButton = ok; f.CancelButton = cancelar;
                if (f.ShowDialog(this) == DialogResult.OK) IrALinea((int)num.Value);
            }
        }

        /// <summary>
        /// Line numbers out of range are clamped to 1 or to the last line, and an empty box does
        /// nothing.
        /// </summary>
        void IrALinea(int linea)
        {
            string[] filas = txt.Lines;
            int total = filas.Length;
            if (total == 0) return;
            if (linea < 1) linea = 1;
            if (linea > total) linea = total;
            // The index is summed over the file's lines, each followed by one '\n' in the box;
            // GetFirstCharIndexFromLine would count wrapped rows when word wrap is on.
            int idx = 0;
            for (int i = 0; i < linea - 1; i++) idx += filas[i].Length + 1;
            txt.Select(idx, 0);
            txt.ScrollToCaret();
            txt.Focus();
        }

        /// <summary>
        /// Line and column come from the control's own line numbering, so with word wrap on they
        /// count displayed rows rather than file lines.
        /// </summary>
        void ActualizarPosicion()
        {
            int linea = txt.GetLineFromCharIndex(txt.SelectionStart) + 1;
            int col = txt.SelectionStart - txt.GetFirstCharIndexOfCurrentLine() + 1;
            lblPos.Text = "Lín " + linea.ToString("N0") + ", Col " + col;
        }

        /// <summary>
        /// KeyPreview lets the form see Escape before the focused control. Escape closes the window
        /// unless op.NoEsc is set or the search box has focus, where it instead returns focus to
        /// the text.
        /// </summary>
        void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape && !op.NoEsc && !cajaBuscar.Focused)
            {
                Close();
                e.Handled = true;
            }
        }

        #endregion

        #region Impresión

        /// <summary>
        /// Returns null when no file is loaded, and every caller then does nothing. The Impresor
        /// gets its own copy of the lines and the current family, with the size capped at 11
        /// points: a 14-point screen font prints at 11, a 9-point one at 9.
        /// </summary>
        Impresor CrearImpresor()
        {
            if (datos == null) return null;
            Impresor imp = new Impresor(new List<string>(lineas), rutaArchivo, cfg, fuenteActual.Name, Math.Min(fuenteActual.Size, 11f));
            if (pagina != null) imp.Documento.DefaultPageSettings = pagina;
            else
            {
                // Orientación horizontal predeterminada si hay líneas largas
                int maxLen = 0;
                foreach (string l in lineas) if (l.Length > maxLen) maxLen = l.Length;
                // Without saved page settings, any line longer than 100 characters switches the
                // page to landscape.
                if (maxLen > 100) imp.Documento.DefaultPageSettings.Landscape = true;
            }
            return imp;
        }

        void ConfigurarPagina()
        {
            Impresor imp = CrearImpresor();
            if (imp == null) return;
            using (PageSetupDialog dlg = new PageSetupDialog())
            {
                dlg.Document = imp.Documento;
                dlg.EnableMetric = true;
                // The adjusted settings are kept in pagina, so later previews and print jobs start
                // from them.
                if (dlg.ShowDialog(this) == DialogResult.OK) pagina = imp.Documento.DefaultPageSettings;
            }
        }

        void VistaPrevia()
        {
            Impresor imp = CrearImpresor();
            if (imp == null) return;
            using (PrintPreviewDialog dlg = new PrintPreviewDialog())
            {
                dlg.Document = imp.Documento;
                dlg.Width = 900; dlg.Height = 700;
                dlg.ShowDialog(this);
            }
        }

        void Imprimir()
        {
            Impresor imp = CrearImpresor();
            if (imp == null) return;
            using (PrintDialog dlg = new PrintDialog())
            {
                dlg.Document = imp.Documento;
                dlg.UseEXDialog = true;
                // AllowSomePages lets the user enter a page range in the dialog.
                dlg.AllowSomePages = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try { imp.Documento.Print(); }
                    catch (Exception ex) { MessageBox.Show(this, "Error al imprimir:\n" + ex.Message, "VisorTXT", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                }
            }
        }

        // Impresión directa (sin abrir diálogo)
        public int ImprimirDirecto(string impresora)
        {
            // Prints without dialogs and returns a status: 2 when no file is loaded, 3 for an
            // invalid printer or a print error, and 0 when Print returns normally. An empty
            // printer name keeps the default printer.
            Impresor imp = CrearImpresor();
            if (imp == null) return 2;
            if (!string.IsNullOrEmpty(impresora))
            {
                // Under Mono the setter throws for a printer that CUPS does not know; the name is
                // kept, so IsValid below still reports it.
                try { imp.Documento.PrinterSettings.PrinterName = impresora; } catch (NullReferenceException) { }
                // Validity is checked after the name is set, so an unknown printer returns 3
                // before anything prints.
                if (!imp.Documento.PrinterSettings.IsValid)
                {
                    MessageBox.Show("Impresora no válida: " + impresora, "VisorTXT", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 3;
                }
            }
            try
            {
                // StandardPrintController prints without the progress dialog that Windows Forms
                // shows by default.
                imp.Documento.PrintController = new StandardPrintController();
                imp.Documento.Print();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error al imprimir:\n" + ex.Message, "VisorTXT", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 3;
            }
        }

        #endregion

        /// <summary>
        /// Width and height are stored only in the normal state, so closing maximized or minimized
        /// keeps the last restored size while the maximized flag is still recorded.
        /// </summary>
        void GuardarConfig()
        {
            cfg.Maximizada = (WindowState == FormWindowState.Maximized);
            if (WindowState == FormWindowState.Normal)
            {
                cfg.Ancho = Width;
                cfg.Alto = Height;
            }
            cfg.Guardar();
        }
    }
}
