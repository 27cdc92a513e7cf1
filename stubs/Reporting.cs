// Stand-in for the host's report renderer, its server configuration and the PDF printing library (a printer is a device): not the real thing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Sagede.Shared.ApplicationServer;
using Sagede.Shared.RealTimeData.Common;

namespace Sagede.Shared.ApplicationServer
{
    public interface IEndpoint
    {
        string Address { get; }
    }
}

namespace Sagede.OfficeLine.Shared.ServerConfiguration
{
    public static class ServerConfigurationProxy
    {
        private class Endpoint : IEndpoint
        {
            public string Address { get; set; }
        }

        /// <summary>This machine's application server, from the setting SAGEDE_SDATA_ENDPOINT.</summary>
        public static IEndpoint GetSDataHttpsEndpoint()
            => new Endpoint { Address = Environment.GetEnvironmentVariable("SAGEDE_SDATA_ENDPOINT") ?? "https://localhost:5493/sdata" };
    }
}

namespace Sagede.Shared.ReportViewerControl
{
    /// <summary>Stands for the host's report renderer: a rendered report is a one-page PDF naming the report and its parameters.</summary>
    public class ReportViewerViewModel : IDisposable
    {
        private string _report;
        private List<string> _lines;

        public event EventHandler<EventArgs<Exception>> OnError;

        public bool WaitForPrintCommand { get; set; }
        public bool HasErrors { get; private set; }

        public void PrintReport(string endpoint, string user, SecureString password, string application, string report, NamedParameters parameters,
            string language, bool preview, object owner, string printer)
        {
            _report = null;
            HasErrors = string.IsNullOrWhiteSpace(report);
            if (HasErrors)
            {
                OnError?.Invoke(this, new EventArgs<Exception>(new ArgumentException("Kein Bericht angegeben")));
                return;
            }
            _report = report;
            _lines = new List<string> { "Bericht: " + report, "Server: " + endpoint, "Benutzer: " + user };
            _lines.AddRange(parameters.Select(p => $"{p.Name} ({p.DataType?.ToString() ?? "String"}) = {p.Value}"));
        }

        public void ExportPdf(string path, bool open, bool overwrite)
        {
            if (_report == null)
            {
                HasErrors = true;
                return;
            }
            File.WriteAllBytes(path, Pdf(_lines));
        }

        private static byte[] Pdf(List<string> lines)
        {
            var encoding = Encoding.GetEncoding(1252);
            var text = new StringBuilder("BT /F1 10 Tf 40 800 Td 12 TL\n");
            foreach (var line in lines)
            {
                text.Append('(').Append(line.Replace(@"\", @"\\").Replace("(", @"\(").Replace(")", @"\)")).Append(") Tj T*\n");
            }
            text.Append("ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                $"<< /Length {encoding.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(encoding.GetByteCount(pdf.ToString()));
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = encoding.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            offsets.ForEach(o => pdf.Append(o.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n"));
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return encoding.GetBytes(pdf.ToString());
        }

        public void Dispose() { }
    }
}

namespace DevExpress.Pdf
{
    public enum PdfPrintPageOrientation { Auto, Portrait, Landscape }

    public enum PdfPrintScaleMode { ActualSize, Fit, ShrinkOnly }

    public class PrinterSettings
    {
        public string PrinterName { get; set; }
    }

    public class PdfPrinterSettings
    {
        public PdfPrintPageOrientation PageOrientation { get; set; }
        public PdfPrintScaleMode ScaleMode { get; set; }
        public PrinterSettings Settings { get; } = new PrinterSettings();
    }

    /// <summary>Stands for printing to a printer: the document is copied into a spool folder per printer under the temp folder.</summary>
    public class PdfDocumentProcessor : IDisposable
    {
        private string _file;

        /// <summary>The spool folder of a printer (no name: the standard printer).</summary>
        public static string SpoolFolder(string printerName)
            => Path.Combine(Path.GetTempPath(), "pdf-spool", string.IsNullOrEmpty(printerName) ? "Standard" : printerName);

        /// <summary>
        /// This stub reads only the first five bytes to check for the %PDF- header and keeps just
        /// the path, which Print copies from later. The library's LoadDocument loads and parses the
        /// whole document.
        /// </summary>
        public void LoadDocument(string file)
        {
            using (var stream = File.OpenRead(file))
            {
                var header = new byte[5];
                if (stream.Read(header, 0, 5) != 5 || Encoding.ASCII.GetString(header) != "%PDF-")
                {
                    throw new InvalidDataException(file + " ist kein PDF-Dokument");
                }
            }
            _file = file;
        }

        /// <summary>
        /// This stub ignores PageOrientation and ScaleMode and sends nothing to a printer. The
        /// library applies both and prints the pages to the printer named in Settings.
        /// </summary>
        public void Print(PdfPrinterSettings settings)
        {
            var folder = SpoolFolder(settings.Settings.PrinterName);
            Directory.CreateDirectory(folder);
            File.Copy(_file, Path.Combine(folder, Path.GetFileName(_file)), true);
        }

        /// <summary>
        /// Empty in this stub; the library's Dispose releases the loaded document.
        /// </summary>
        public void Dispose() { }
    }
}
