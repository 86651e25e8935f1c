// Stand-in for Microsoft's ReportViewer (Microsoft.Reporting.WinForms), with only what RelatorioNFSe calls.
// Render fills the textboxes of the RDLC at ReportPath and lays their values out as text lines
// (same Top on one line, ordered by Left, two spaces apart), written as a plain PDF or as one EMF per page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public class LocalReport
    {
        private const int Entrelinha = 12;
        private readonly Dictionary<string, string> parametros = new Dictionary<string, string>();

        public string ReportPath { get; set; }
        /// <summary>
        /// Set but never read here, and no image of the report is drawn at all. ReportViewer uses
        /// this property to allow images from external sources.
        /// </summary>
        public bool EnableExternalImages { get; set; }
        public List<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (ReportParameter p in parameters)
                parametros[p.Name] = p.Value;
        }

        /// <summary>
        /// Whatever format asks for, this returns a PDF with fixed mimeType, extension, streams and
        /// warnings. ReportViewer's LocalReport renders in the named format, such as PDF, Excel,
        /// Word or Image, and fills these out values to match. The pages here hold only textbox
        /// values as 10 pt Helvetica text lines, without the report's images, borders, fonts or
        /// exact positions.
        /// </summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            mimeType = "application/pdf";
            encoding = null;
            fileNameExtension = "pdf";
            streams = new string[0];
            warnings = new Warning[0];
            double l = Medida(deviceInfo, "PageWidth"), a = Medida(deviceInfo, "PageHeight"), x = Medida(deviceInfo, "MarginLeft"), y = a - Medida(deviceInfo, "MarginTop");
            Encoding win = Encoding.GetEncoding(1252);
            List<string> objetos = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            string kids = "";
            foreach (List<string> pagina in Paginas(deviceInfo))
            {
                string texto = string.Format("BT /F1 10 Tf {0} TL {1:0} {2:0} Td\n", Entrelinha, x, y)
                    + string.Concat(pagina.Select(s => "(" + Regex.Replace(s, @"[()\\]", @"\$0") + ") '\n")) + "ET";
                kids += (objetos.Count + 1) + " 0 R ";
                objetos.Add(string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0} {1:0}] /Resources << /Font << /F1 3 0 R >> >> /Contents {2} 0 R >>", l, a, objetos.Count + 2));
                objetos.Add("<< /Length " + win.GetByteCount(texto) + " >>\nstream\n" + texto + "\nendstream");
            }
            objetos[1] = "<< /Type /Pages /Kids [" + kids + "] /Count " + (objetos.Count - 3) / 2 + " >>";
            string pdf = "%PDF-1.4\n", xref = "xref\n0 " + (objetos.Count + 1) + "\n0000000000 65535 f \n";
            for (int i = 0; i < objetos.Count; i++)
            {
                xref += win.GetByteCount(pdf).ToString("D10") + " 00000 n \n";
                pdf += (i + 1) + " 0 obj\n" + objetos[i] + "\nendobj\n";
            }
            return win.GetBytes(pdf + xref + "trailer\n<< /Size " + (objetos.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + win.GetByteCount(pdf) + "\n%%EOF\n");
        }

        // EMF pages in MM_TEXT units (pixels of a 96 dpi reference device): EMR_HEADER, one
        // EMR_EXTTEXTOUTW per line, EMR_EOF.
        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            warnings = new Warning[0];
            int l = Px(Medida(deviceInfo, "PageWidth")), a = Px(Medida(deviceInfo, "PageHeight")), x = Px(Medida(deviceInfo, "MarginLeft"));
            string nome = Path.GetFileNameWithoutExtension(ReportPath.Replace('\\', '/'));
            int numero = 0;
            foreach (List<string> pagina in Paginas(deviceInfo))
            {
                MemoryStream ms = new MemoryStream();
                BinaryWriter w = new BinaryWriter(ms);
                w.Write(new byte[88]);
                int y = Px(Medida(deviceInfo, "MarginTop"));
                foreach (string s in pagina)
                {
                    int n = s.Length, dx = 76 + (n + 1) / 2 * 4;
                    Inteiros(w, 84, dx + n * 4, x, y, x + n * 7, y + Px(Entrelinha), 1, 0, 0, x, y, n, 76, 0, 0, 0, 0, 0, dx);
                    w.Write(Encoding.Unicode.GetBytes(n % 2 == 0 ? s : s + "\0"));
                    for (int i = 0; i < n; i++)
                        w.Write(7);
                    y += Px(Entrelinha);
                }
                Inteiros(w, 14, 20, 0, 16, 20);
                int bytes = (int)ms.Length;
                ms.Position = 0;
                Inteiros(w, 1, 88, 0, 0, l - 1, a - 1, 0, 0, l * 2540 / 96, a * 2540 / 96, 0x464D4520, 0x10000, bytes, pagina.Count + 2, 1, 0, 0, 0, l, a, l * 254 / 960, a * 254 / 960);
                createStream(nome + "_" + ++numero, "emf", null, "image/x-emf", false).Write(ms.ToArray(), 0, bytes);
            }
        }

        private static void Inteiros(BinaryWriter w, params int[] valores)
        {
            foreach (int v in valores)
                w.Write(v);
        }

        private static int Px(double pt)
        {
            return (int)(pt * 96 / 72);
        }

        // Sizes missing from deviceInfo give a letter page without margins.
        private static double Medida(string deviceInfo, string elemento)
        {
            Match m = Regex.Match(deviceInfo, "<" + elemento + ">([^<]*)<");
            return Pt(m.Success ? m.Groups[1].Value : elemento == "PageWidth" ? "8.5in" : elemento == "PageHeight" ? "11in" : "");
        }

        // An RDL size ("2.5in", "1cm", "10mm", "12pt", "1pc") in points; "" or null gives 0.
        private static double Pt(string tamanho)
        {
            Match m = Regex.Match(tamanho ?? "", @"([\d.]+)\s*(\w*)");
            if (!m.Success)
                return 0;
            double v = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value)
            {
                case "in": return v * 72;
                case "cm": return v * 72 / 2.54;
                case "mm": return v * 72 / 25.4;
                case "pc": return v * 12;
                default: return v;
            }
        }

        // Text lines wrapped to the printable width (10 pt Helvetica, about 5.5 pt a character)
        // and split into pages of the printable height; there is always at least one page.
        private List<List<string>> Paginas(string deviceInfo)
        {
            int porLinha = (int)((Medida(deviceInfo, "PageWidth") - Medida(deviceInfo, "MarginLeft") - Medida(deviceInfo, "MarginRight")) / 5.5);
            int porPagina = (int)((Medida(deviceInfo, "PageHeight") - Medida(deviceInfo, "MarginTop") - Medida(deviceInfo, "MarginBottom")) / Entrelinha);
            List<List<string>> paginas = new List<List<string>> { new List<string>() };
            foreach (string linha in Linhas().SelectMany(s => s.Split('\n')))
            {
                string resto = linha.TrimEnd('\r');
                do
                {
                    int i = resto.Length <= porLinha ? resto.Length : resto.LastIndexOf(' ', porLinha);
                    if (i <= 0)
                        i = Math.Min(porLinha, resto.Length);
                    if (paginas[paginas.Count - 1].Count == porPagina)
                        paginas.Add(new List<string>());
                    paginas[paginas.Count - 1].Add(resto.Substring(0, i));
                    resto = resto.Substring(i).TrimStart();
                }
                while (resto.Length > 0);
            }
            return paginas;
        }

        // A gap of more than one and a half lines between Tops becomes an empty line.
        private IEnumerable<string> Linhas()
        {
            XElement rdl = XDocument.Parse(File.ReadAllText(ReportPath)).Root;
            XNamespace ns = rdl.Name.Namespace;
            string primeiro = (string)rdl.Descendants(ns + "DataSet").Select(d => d.Attribute("Name")).FirstOrDefault();
            double anterior = double.MaxValue;
            foreach (var linha in rdl.Descendants(ns + "Textbox")
                .Select(t => new
                {
                    Top = Math.Round(t.AncestorsAndSelf().Sum(e => Pt((string)e.Element(ns + "Top"))), 2),
                    Left = t.AncestorsAndSelf().Sum(e => Pt((string)e.Element(ns + "Left"))),
                    Texto = string.Concat(t.Descendants(ns + "Value").Select(v => Valor(rdl, v.Value,
                        t.Ancestors().Select(a => (string)a.Element(ns + "DataSetName")).FirstOrDefault(d => d != null) ?? primeiro)))
                })
                .GroupBy(t => t.Top).OrderBy(g => g.Key))
            {
                if (linha.Key - anterior > 1.5 * Entrelinha)
                    yield return "";
                anterior = linha.Key;
                yield return string.Join("  ", linha.OrderBy(t => t.Left).Select(t => t.Texto));
            }
        }

        // Literal text, =Parameters!X.Value, =Fields!F.Value or =First(Fields!F.Value, "DataSet");
        // a field is the property named by its DataField on the first item of the data source.
        private string Valor(XElement rdl, string expressao, string dataSet)
        {
            // Any expression not matching the pattern below, such as arithmetic or another
            // function call, yields an empty string here. ReportViewer evaluates the report's full
            // expression language.
            if (!expressao.StartsWith("="))
                return expressao;
            Match m = Regex.Match(expressao, @"^=\s*(?:First\(\s*)?(Fields|Parameters)!(\w+)\.Value\s*(?:,\s*""(\w+)""\s*)?\)?\s*$");
            string nome = m.Groups[2].Value, valor;
            if (m.Groups[1].Value == "Parameters")
                return parametros.TryGetValue(nome, out valor) ? valor : "";
            if (m.Groups[3].Success)
                dataSet = m.Groups[3].Value;
            XNamespace ns = rdl.Name.Namespace;
            string propriedade = rdl.Descendants(ns + "DataSet").Where(d => (string)d.Attribute("Name") == dataSet)
                .Descendants(ns + "Field").Where(f => (string)f.Attribute("Name") == nome).Select(f => (string)f.Element(ns + "DataField")).FirstOrDefault();
            ReportDataSource fonte = DataSources.FirstOrDefault(d => d.Name == dataSet);
            // Only the first item of the data source is read, so a table bound to many items shows
            // a single row here. ReportViewer repeats a table's rows for each item.
            object item = fonte == null || propriedade == null ? null : ((IEnumerable)fonte.Value).Cast<object>().FirstOrDefault();
            object v = item?.GetType().GetProperty(propriedade)?.GetValue(item);
            return v == null ? "" : v.ToString();
        }
    }
}
