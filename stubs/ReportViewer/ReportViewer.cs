// Stand-in for Microsoft's ReportViewer (Microsoft.Reporting.WinForms), with only what RelatorioNFSe calls.
using System.IO;
using System.Text;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public class ReportViewer
    {
        public LocalReport LocalReport { get; } = new LocalReport();
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class ReportDataSource
    {
        public ReportDataSource(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    /// <summary>
    /// Empty here, unlike the library's Warning, which has code, message and severity properties.
    /// </summary>
    public class Warning
    {
    }
}
