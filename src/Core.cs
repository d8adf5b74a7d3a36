using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace Ascii.VisorTXT
{
    /// <summary>Command-line argument parsing.</summary>
    internal class Opciones
    {
        /// <summary>
        /// Only the first argument that is not a switch lands here, because the null check in
        /// Analizar skips every later bare argument.
        /// </summary>
        public string  Archivo;
        public string  Titulo;
        /// <summary>
        /// Left at 0 when /f is absent, and set to 0 by int.TryParse when the value is missing or
        /// not a number; no range check happens here.
        /// </summary>
        public int     TamFuente;
        public bool    Ajuste;
        public bool    ImprimirYSalir;
        public string  Impresora;
        public int     IrALinea;
        public bool    NoEsc;
        public bool    Ayuda;
        /// <summary>
        /// The default "auto" matches no case in Lector.ObtenerCodificacion, so it yields null
        /// there, which is the automatic-detection path.
        /// </summary>
        public string  Codificacion = "auto";

        /// <summary>
        /// An argument counts as a switch only when it is longer than one character and starts with
        /// '/' or '-', so a lone "-" is taken as the file name. For example, /t:"Mi reporte" gives
        /// op "t" and val "Mi reporte", and unknown switch names fall through the switch and are
        /// ignored.
        /// </summary>
        public static Opciones Analizar(string[] args)
        {
            Opciones o = new Opciones();
            foreach (string arg in args)
            {
                if (arg.Length > 1 && (arg[0] == '/' || arg[0] == '-'))
                {
                    string op = arg.Substring(1);
                    string val = null;
                    // ':' is looked for before '=', so "/x=a:b" splits at the colon: op becomes
                    // "x=a" and val becomes "b".
                    int sep = op.IndexOf(':');
                    if (sep < 0) sep = op.IndexOf('=');
                    if (sep >= 0)
                    {
                        // Trim('"') strips quote characters from both ends, so /pr:"Impresora"
                        // gives the bare printer name.
                        val = op.Substring(sep + 1).Trim('"');
                        op = op.Substring(0, sep);
                    }
                    switch (op.ToLowerInvariant())
                    {
                        case "e":     if (val != null) o.Codificacion = val.ToLowerInvariant(); break;
                        case "t":     o.Titulo = val; break;
                        // A failed parse writes 0, so "/f" or "/f:abc" clears any earlier /f value
                        // instead of keeping it.
                        case "f":     int.TryParse(val, out o.TamFuente); break;
                        case "w":     o.Ajuste = true; break;
                        case "p":     o.ImprimirYSalir = true; break;
                        // /pr implies print-and-exit just like /p; without a value Impresora stays
                        // null.
                        case "pr":    o.ImprimirYSalir = true; o.Impresora = val; break;
                        case "g":     int.TryParse(val, out o.IrALinea); break;
                        case "noesc": o.NoEsc = true; break;
                        case "?": case "h": case "help": case "ayuda": o.Ayuda = true; break;
                    }
                }
                else if (o.Archivo == null)
                {
                    // Quotes are trimmed here too, so a quoted path keeps only its inner text.
                    o.Archivo = arg.Trim('"');
                }
            }
            return o;
        }

        public static string TextoAyuda()
        {
            return
@"VisorTXT.exe [archivo] [/e:cod] [/t:""Título""] [/f:tam] [/w] [/g:n] [/p] [/pr:""Impresora""] [/noesc]

  /e:cod     Codificación: auto | 437 | 850 | 1252 | utf8
  /t:""..""    Título de la ventana
  /f:n       Tamaño de fuente (6 a 36)
  /w         Ajuste de línea
  /g:n       Ir a la línea n
  /p         Imprimir en la impresora predeterminada y salir
  /pr:""..""   Imprimir en la impresora indicada y salir
  /noesc     No cerrar con ESC

Códigos de salida: 0 OK, 1 parámetros, 2 archivo no encontrado, 3 impresión.";
        }
    }

    // ---------------------------------------------------------- configuration
    internal class Config
    {
        /// <summary>
        /// These initializers are the values used when the ini file is missing or a key is absent;
        /// Cargar overwrites them only for keys it finds.
        /// </summary>
        public string Fuente        = "Consolas";
        public int    TamFuente     = 10;
        public int    OemPredeterminado = 850;   // default OEM code page; use 437 for US DOS
        public bool   Ajuste;
        public bool   Maximizada    = true;      // start maximized
        public int    Ancho         = 1000;
        public int    Alto          = 700;
        public bool   AjustarImpresion = true;   // shrink font to fit
        public bool   EncabezadoImpresion = true;
        public bool   SaltoPaginaFF    = true;   // 0x0C in the report ⇒ page break at that point
        public string ColorFondo    = string.Empty;
        public string ColorTexto    = string.Empty;

        /// <summary>
        /// The ini sits next to the executable with the same base name, so VisorTXT.exe reads and
        /// writes VisorTXT.ini.
        /// </summary>
        public static string Ruta
        {
            get { return Path.ChangeExtension(System.Windows.Forms.Application.ExecutablePath, ".ini"); }
        }

        /// <summary>
        /// Blank lines, ';' comments and '[' section headers are skipped, so keys are matched
        /// whatever section they appear in. Keys are lowercased and values trimmed. An exception
        /// abandons the remaining lines but keeps the values already read, and the range checks
        /// below still run.
        /// </summary>
        public static Config Cargar()
        {
            Config c = new Config();
            try
            {
                if (!File.Exists(Ruta)) return c;
                foreach (string l in File.ReadAllLines(Ruta, Encoding.Default))
                {
                    string t = l.Trim();
                    if (t.Length == 0 || t[0] == ';' || t[0] == '[') continue;
                    int i = t.IndexOf('=');
                    if (i < 0) continue;
                    string k = t.Substring(0, i).Trim().ToLowerInvariant();
                    string v = t.Substring(i + 1).Trim();
                    switch (k)
                    {
                        case "fuente":  if (v.Length > 0) c.Fuente = v; break;
                        // A failed parse writes 0 here, and the size check below then turns that 0
                        // back into 10.
                        case "tamfuente": int.TryParse(v, out c.TamFuente); break;
                        case "oem":     int.TryParse(v, out c.OemPredeterminado); break;
                        // Only the exact text "1" means true, so "true" or "yes" read as false.
                        case "ajuste":  c.Ajuste    = (v == "1"); break;
                        case "maximizada": c.Maximizada = (v == "1"); break;
                        case "ancho":   int.TryParse(v, out c.Ancho); break;
                        case "alto":    int.TryParse(v, out c.Alto); break;
                        case "ajustarimpresion": c.AjustarImpresion = (v == "1"); break;
                        case "encabezadoimpresion": c.EncabezadoImpresion = (v == "1"); break;
                        case "saltopaginaff": c.SaltoPaginaFF = (v == "1"); break;
                        case "colorfondo": c.ColorFondo = v; break;
                        case "colortexto": c.ColorTexto = v; break;
                    }
                }
            }
            catch { }
            // The size is kept to 6..36. For example, TamFuente=40 or an unparsable value becomes
            // 10; Ancho and Alto get no check.
            if (c.TamFuente < 6 || c.TamFuente > 36) c.TamFuente = 10;
            // Any code page other than 437 or 850 falls back to 850.
            if (c.OemPredeterminado != 437 && c.OemPredeterminado != 850) c.OemPredeterminado = 850;
            return c;
        }

        /// <summary>
        /// The whole file is rebuilt from the current fields, so any extra keys or comments in the
        /// file are not carried over. Write errors are swallowed.
        /// </summary>
        public void Guardar()
        {
            try
            {
                StringBuilder b = new StringBuilder();
                b.AppendLine("; Configuración de VisorTXT (se guarda automáticamente al cerrar)");
                b.AppendLine("[Visor]");
                b.AppendLine("Fuente="      + Fuente);
                b.AppendLine("TamFuente="   + TamFuente);
                b.AppendLine("; Página de código OEM (DOS) predeterminada para la detección automática: 437 u 850");
                b.AppendLine("OEM="         + OemPredeterminado);
                b.AppendLine("Ajuste="      + (Ajuste ? 1 : 0));
                b.AppendLine("Maximizada="  + (Maximizada ? 1 : 0));
                b.AppendLine("Ancho="       + Ancho);
                b.AppendLine("Alto="        + Alto);
                b.AppendLine("ColorFondo="  + ColorFondo);
                b.AppendLine("ColorTexto="  + ColorTexto);
                b.AppendLine("[Impresion]");
                b.AppendLine("; 1 = reducir la fuente de impresión para que quepa la línea más larga");
                b.AppendLine("AjustarImpresion="     + (AjustarImpresion ? 1 : 0));
                b.AppendLine("; 1 = imprimir encabezado con nombre de archivo, fecha y número de página");
                b.AppendLine("EncabezadoImpresion="  + (EncabezadoImpresion ? 1 : 0));
                b.AppendLine("; 1 = el carácter Form Feed (0x0C) del reporte produce salto de página");
                b.AppendLine("SaltoPaginaFF="        + (SaltoPaginaFF ? 1 : 0));
                // Encoding.Default is used for both reading and writing, so names with accents
                // round-trip on the same machine.
                File.WriteAllText(Ruta, b.ToString(), Encoding.Default);
            }
            catch { }
        }
    }

    // ---------------------------------------------------------------- loading
    internal static class Lector
    {
        /// <summary>Code page requested explicitly by the operator (or null for automatic detection).</summary>
        public static Encoding ObtenerCodificacion(string nombre, int oemPredeterminado)
        {
            // Names are compared exactly; Opciones already lowercases the /e value, so "/e:UTF8"
            // reaches the "utf8" case. A null name also falls to default.
            switch (nombre)
            {
                case "437": case "cp437": case "dos437": case "ibm437": return Encoding.GetEncoding(437);
                case "850": case "cp850": case "dos850": case "ibm850": return Encoding.GetEncoding(850);
                case "1252": case "cp1252": case "ansi": case "windows-1252": return Encoding.GetEncoding(1252);
                // UTF8Encoding(false) only means no BOM is emitted when encoding; decoding is the
                // same either way.
                case "utf8": case "utf-8": case "65001": return new UTF8Encoding(false);
                case "oem":  return Encoding.GetEncoding(oemPredeterminado);
                default:     return null; // automatic detection
            }
        }

        /// <summary>
        /// Builds a display label; UnicodeEncoding covers both byte orders, and unlisted code pages
        /// show their WebName.
        /// </summary>
        public static string NombreCodificacion(Encoding e)
        {
            // The UTF-8 test comes first, so UTF-8 with or without BOM shows the same label.
            if (e is UTF8Encoding) return "UTF-8";
            if (e is UnicodeEncoding) return "UTF-16";
            switch (e.CodePage)
            {
                case 437: return "DOS 437";
                case 850: return "DOS 850";
                case 1252: return "Windows-1252";
                default:  return e.WebName;
            }
        }

        /// <summary>Automatic detection: BOM → UTF-16/UTF-8; otherwise UTF-8 check and heuristic analysis (OEM accents and box drawing vs. Windows-1252 accents).</summary>
        public static Encoding Detectar(byte[] datos, int oemPredeterminado)
        {
            // BOM
            if (datos.Length >= 3 && datos[0] == 0xEF && datos[1] == 0xBB && datos[2] == 0xBF) return new UTF8Encoding(true);
            // FF FE marks little-endian UTF-16 and FE FF big-endian; the three-byte UTF-8 mark is
            // tested first.
            if (datos.Length >= 2 && datos[0] == 0xFF && datos[1] == 0xFE) return new UnicodeEncoding(false, true);
            if (datos.Length >= 2 && datos[0] == 0xFE && datos[1] == 0xFF) return new UnicodeEncoding(true, true);

            // analysis window
            int n = Math.Min(datos.Length, 4 * 1024 * 1024);
            // altos counts every byte at or above 0x80. A single byte can add to both evidence
            // counters, since 0xBA is in both lists.
            int altos = 0, indiciosOem = 0, indiciosAnsi = 0;
            for (int i = 0; i < n; i++)
            {
                byte b = datos[i];
                // ASCII bytes carry no evidence for either family.
                if (b < 0x80) continue;
                altos++;
                // OEM-850 accents/ñ (dense in reports)
                if (b == 0x82 || b == 0x90 || b == 0xA0 || b == 0xA2 || b == 0xA3 || b == 0xA4 ||
                    b == 0xA5 || b == 0xA6 || b == 0xA7 || b == 0xAD || b == 0xA8 ||
                    // box-drawing and shading characters
                    (b >= 0xB3 && b <= 0xB4) || (b >= 0xBA && b <= 0xBC) || b == 0xC0 ||
                    (b >= 0xC2 && b <= 0xC5) || b == 0xC8 || b == 0xD9 || b == 0xB0 || b == 0xB1 || b == 0xB2 || b == 0xDB)
                    indiciosOem++;
                if (b == 0xE1 || b == 0xE9 || b == 0xED || b == 0xF3 || b == 0xFA || b == 0xF1 || b == 0xFC ||
                    b == 0xD3 || b == 0xDA || b == 0xD1 || b == 0xBA || b == 0xAA)
                    indiciosAnsi++;
            }
            // A sample with no high bytes returns 1252 before the UTF-8 check, since such text
            // decodes identically as ASCII.
            if (altos == 0) return Encoding.GetEncoding(1252);

            // Validity is checked over the same window n, so a file with a bad sequence after the
            // window can still be taken as UTF-8.
            if (EsUtf8Valido(datos, n)) return new UTF8Encoding(false);

            // heuristic step 2: prefer the dominant accent family from counting evidence
            if (indiciosAnsi > indiciosOem) return Encoding.GetEncoding(1252);
            if (indiciosOem > 0)            return Encoding.GetEncoding(oemPredeterminado);
            return Encoding.GetEncoding(1252);
        }

        /// <summary>
        /// Each lead byte's mask decides how many continuation bytes follow, and every continuation
        /// byte must look like 10xxxxxx. A stray continuation byte in lead position fails all three
        /// masks and rejects the sample.
        /// </summary>
        private static bool EsUtf8Valido(byte[] d, int n)
        {
            int i = 0;
            while (i < n)
            {
                byte b = d[i];
                if (b < 0x80) { i++; continue; }
                int extra;
                // For the bytes C3 A9: C3 & E0 is C0, so extra is 1; A9 & C0 is 80, so the pair
                // passes and i moves ahead by 2.
                if ((b & 0xE0) == 0xC0) extra = 1;
                else if ((b & 0xF0) == 0xE0) extra = 2;
                else if ((b & 0xF8) == 0xF0) extra = 3;
                else return false;
                // A lead byte whose continuation would pass n rejects the sample, so a sequence
                // cut by the 4 MiB window counts as invalid.
                if (i + extra >= n) return false;
                for (int k = 1; k <= extra; k++)
                {
                    if ((d[i + k] & 0xC0) != 0x80) return false;
                }
                i += extra + 1;
            }
            return true;
        }
    }

    // ------------------------------------------------------------ printing
    /// <summary>Prints the loaded lines with monospace font, optional header and FF page breaks.</summary>
    internal class Impresor
    {
        /// <summary>
        /// The caller's list is only read. BeginPrint rebuilds lineas from it for each job, because
        /// Documento_PrintPage overwrites entries that contain a form feed.
        /// </summary>
        private readonly List<string> lineasDadas;
        private List<string> lineas;
        private readonly string nombreArchivo;
        private readonly Config cfg;
        private Font fuente;
        /// <summary>
        /// idx is the next line to print and carries over across pages. pagina is 0 until the first
        /// page of a job starts.
        /// </summary>
        private int idx;
        private int pagina;
        private int lineasPorPagina;
        private int colsPorLinea;
        private float altoLinea;
        private readonly string fuenteBase;
        private readonly float tamBase;

        public Impresor(List<string> lineas, string nombreArchivo, Config cfg, string fuenteBase, float tamBase)
        {
            this.lineasDadas = lineas; this.nombreArchivo = nombreArchivo; this.cfg = cfg;
            this.fuenteBase = fuenteBase; this.tamBase = tamBase;
            Documento = new PrintDocument();
            Documento.DocumentName = Path.GetFileName(nombreArchivo);
            // The System.Drawing.Printing margins are given as left 60, right 50, top 50 and
            // bottom 50, in hundredths of an inch.
            Documento.DefaultPageSettings.Margins = new Margins(60, 50, 50, 50);
            Documento.BeginPrint += delegate(object s, PrintEventArgs e) { this.lineas = new List<string>(lineasDadas); idx = 0; pagina = 0; };
            Documento.PrintPage += new PrintPageEventHandler(Documento_PrintPage);
        }

        public PrintDocument Documento { get; private set; }

        /// <summary>
        /// Tabs are expanded to eight spaces, as Recortar does, so the measured width matches what
        /// is drawn. The minimum of 1 keeps an empty document from giving width 0.
        /// </summary>
        private int LineaMasLarga()
        {
            int m = 1;
            foreach (string l in lineas) m = Math.Max(m, l.Replace("\t", "        ").Length);
            return m;
        }

        /// <summary>
        /// With AjustarImpresion the size drops in 0.5 pt steps from tamBase until the longest line
        /// fits. For example, at width 750, a 120-column line at 7.0 per character needs 840 and
        /// fails; at 6.2 it needs 744 and the loop stops. If nothing fits, the loop ends with tam
        /// at 4.
        /// </summary>
        private void PrepararFuente(Graphics g, Rectangle area)
        {
            float tam = tamBase;
            if (cfg.AjustarImpresion)
            {
                int m = LineaMasLarga();
                for (; tam > 4f; tam -= 0.5f)
                {
                    using (Font f = new Font(fuenteBase, tam))
                    {
                        float anchoCar = MedirAnchoCaracter(g, f);
                        if (anchoCar * m <= area.Width) break;
                    }
                }
            }
            if (fuente != null) fuente.Dispose();
            fuente = new Font(fuenteBase, tam);
            altoLinea = fuente.GetHeight(g);
            float ac = MedirAnchoCaracter(g, fuente);
            // Columns come from the measured width, so 750 / 6.2 = 120.96 gives 120, and Recortar
            // cuts longer lines to that.
            colsPorLinea = Math.Max(1, (int)(area.Width / ac));
            int lineasCabecera = cfg.EncabezadoImpresion ? 2 : 0;
            // The header takes two line heights, text plus rule. For example, height 1000 with
            // altoLinea 15 gives 66 - 2 = 64 lines.
            lineasPorPagina = Math.Max(1, (int)(area.Height / altoLinea) - lineasCabecera);
        }

        /// <summary>
        /// Ten M's are measured with the typographic format, which adds no padding, and the result
        /// is divided by ten. With a monospace font this equals the width of every character.
        /// </summary>
        private static float MedirAnchoCaracter(Graphics g, Font f)
        {
            string muestra = "MMMMMMMMMM"; // average width
            StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
            sf.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, muestra.Length) });
            Region[] r = g.MeasureCharacterRanges(muestra, f, new RectangleF(0, 0, 10000, 1000), sf);
            float ancho = r[0].GetBounds(g).Width / muestra.Length;
            r[0].Dispose(); sf.Dispose();
            return ancho;
        }

        private void Documento_PrintPage(object sender, PrintPageEventArgs e)
        {
            Rectangle area = e.MarginBounds;
            // Because pagina is 0 only on the first page after BeginPrint, the font and page
            // capacity are computed once per job from that page's graphics and margins.
            if (fuente == null || pagina == 0) PrepararFuente(e.Graphics, area);
            pagina++;

            float y = area.Top;
            StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
            sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;

            if (cfg.EncabezadoImpresion)
            {
                // The header uses the base font in italic, one point smaller than the body font,
                // and never below 6.
                using (Font enc = new Font(fuenteBase, Math.Max(6f, fuente.Size - 1f), FontStyle.Italic))
                {
                    string iz = Path.GetFileName(nombreArchivo);
                    // DateTime.Now is read on each page, so the time shown is when that page was
                    // rendered.
                    string dr = DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "   Página " + pagina;
                    e.Graphics.DrawString(iz, enc, Brushes.Black, area.Left, y, sf);
                    // The right header text is measured first so that its right edge lands on
                    // area.Right.
                    SizeF sd = e.Graphics.MeasureString(dr, enc, 10000, sf);
                    e.Graphics.DrawString(dr, enc, Brushes.Black, area.Right - sd.Width, y, sf);
                    // The header advances by the body line height, not the header font's, which
                    // matches the two lines that PrepararFuente reserves.
                    y += altoLinea;
                    e.Graphics.DrawLine(Pens.Black, area.Left, y, area.Right, y);
                    y += altoLinea;
                }
            }

            int impresas = 0;
            while (idx < lineas.Count && impresas < lineasPorPagina)
            {
                string l = lineas[idx];
                bool cerrarPagina = false;
                // For example, "TOTAL\fPág 2" draws "TOTAL", leaves "Pág 2" at idx and ends the
                // page. A line that is just "\f" draws nothing and only ends the page.
                if (cfg.SaltoPaginaFF && l.IndexOf('\f') >= 0)
                {
                    int pos = l.IndexOf('\f');
                    string antes = l.Substring(0, pos);
                    string despues = l.Substring(pos + 1);
                    if (antes.Length > 0)
                    {
                        e.Graphics.DrawString(Recortar(antes), fuente, Brushes.Black, area.Left, y, sf);
                        y += altoLinea; impresas++;
                    }
                    // The consumed part of a line containing a form feed is overwritten in this
                    // pass's copy of the lines (BeginPrint makes it), so the text after the first
                    // FF stays at idx and starts the next page; a line with several FFs is split
                    // one break per page.
                    lineas[idx] = despues;
                    // When nothing follows the form feed, the line is fully consumed and idx moves
                    // past it; otherwise idx stays on the remainder.
                    if (despues.Length == 0) idx++;
                    cerrarPagina = true;
                }
                else
                {
                    e.Graphics.DrawString(Recortar(l), fuente, Brushes.Black, area.Left, y, sf);
                    y += altoLinea; impresas++; idx++;
                }
                if (cerrarPagina) break;
            }
            sf.Dispose();
            // A remainder left after a form feed keeps idx below the count, so another page
            // follows even when it is the last line.
            e.HasMorePages = idx < lineas.Count;
            // The font is released after the last page; the next job builds a new one because
            // pagina is reset to 0.
            if (!e.HasMorePages) { fuente.Dispose(); fuente = null; }
        }

        /// <summary>
        /// Each tab becomes eight spaces rather than moving to a tab stop, so "a\tb" turns into ten
        /// characters before being cut to colsPorLinea.
        /// </summary>
        private string Recortar(string l)
        {
            l = l.Replace("\t", "        ");
            return l.Length > colsPorLinea ? l.Substring(0, colsPorLinea) : l;
        }
    }
}
