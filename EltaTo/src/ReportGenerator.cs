/*
 * Builds the report PDF in memory with PDFsharp and returns its bytes. GeneratePdfReport sets the
 * fonts, opens a document and writes from top to bottom, moving a shared cursor _y down the
 * current page. DrawLine, DrawFigure and DrawTable each call EnsureRoom before drawing. EnsureRoom
 * calls NewPage when the next block would cross the bottom margin, and NewPage disposes the
 * previous page's graphics and resets _y to Margin. The document, page, graphics and cursor fields
 * are shared by every drawing helper, and each GeneratePdfReport call sets them anew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace EltaTo
{
    /// <summary>
    /// Builds the production report PDF that ReportScheduler attaches to its mail: the title, the
    /// period, the station, the summary figures and the two tables of the mail body (printer errors
    /// and bare-wire spools). Tables that do not fit continue on a new page under a repeated header.
    /// </summary>
    public class ReportGenerator
    {
        /// <summary>
        /// Margin is in points and kept on all four sides; RowHeight is the height of each summary
        /// figure and each table row.
        /// </summary>
        private const double Margin = 50;
        private const double RowHeight = 20;

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly XColor Navy = XColor.FromArgb(0x2C, 0x3E, 0x50);
        private static readonly XColor Blue = XColor.FromArgb(0x34, 0x98, 0xDB);
        private static readonly XColor Red = XColor.FromArgb(0xE7, 0x4C, 0x3C);
        private static readonly XColor Grey = XColor.FromArgb(0x7F, 0x8C, 0x8D);

        /// <summary>
        /// Set at the start of every GeneratePdfReport call; the drawing helpers read these fields
        /// rather than taking parameters.
        /// </summary>
        private XFont _titleFont;
        private XFont _headingFont;
        private XFont _boldFont;
        private XFont _textFont;
        private PdfDocument _document;
        private PdfPage _page;
        private XGraphics _gfx;
        /// <summary>
        /// Vertical cursor in points from the top of the current page; every draw moves it down by
        /// the height it used.
        /// </summary>
        private double _y;

        static ReportGenerator()
        {
            // The Core build of PDFsharp takes Arial from the Windows fonts only when told to.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        public byte[] GeneratePdfReport(string title, DatabaseManager.ElvalorReportStats stats, DateTime start, DateTime end, string machineName)
        {
            _titleFont = new XFont("Arial", 20, XFontStyleEx.Bold);
            _headingFont = new XFont("Arial", 14, XFontStyleEx.Bold);
            _boldFont = new XFont("Arial", 10, XFontStyleEx.Bold);
            _textFont = new XFont("Arial", 10, XFontStyleEx.Regular);

            using (var document = new PdfDocument())
            {
                _document = document;
                _document.Info.Title = title;
                // Must run before any drawing, because it creates the _page and _gfx that every
                // helper uses.
                NewPage();

                DrawLine(title, _titleFont, Navy, 30);
                DrawLine($"Station: {machineName}", _boldFont, XColors.Black, 16);
                DrawLine($"Period: {start.ToString("dd MMM yyyy HH:mm", Invariant)} to {end.ToString("dd MMM yyyy HH:mm", Invariant)}", _textFont, XColors.Black, 16);
                DrawLine($"Generated: {DateTime.Now.ToString("dd MMM yyyy HH:mm", Invariant)}", _textFont, Grey, 30);

                DrawLine("Summary", _headingFont, Blue, 24);
                DrawFigure("Total ELVAZO Spools", stats.TotalSpools.ToString(Invariant));
                DrawFigure("Total Yield", stats.TotalYield.ToString("N1", Invariant) + " kg");
                DrawFigure("Local Labels Printed", stats.TotalLabelsPrinted.ToString(Invariant));
                DrawFigure("Elvalor Bare Wire Faults", stats.BareWireAlarms.ToString(Invariant));
                DrawFigure("Local Station Faults", stats.LocalBareWireFaults.ToString(Invariant));
                _y += 20;

                if (stats.PrinterErrors != null && stats.PrinterErrors.Count > 0)
                {
                    // Each error tuple fills the two columns in order, under the same Time / Spool
                    // ID header as the spools table.
                    DrawTable("Printer Errors During Shift", stats.PrinterErrors.Select(err => new[] { err.Item1, err.Item2 }));
                }

                // Only spools flagged IsBareWire are listed, and the table is left out when there
                // are none.
                var barewires = stats.Spools.Where(s => s.IsBareWire).ToList();
                if (barewires.Count > 0)
                {
                    DrawTable("Bare Wire Fault Spools", barewires.Select(s => new[] { s.Timestamp.ToString("dd MMM HH:mm", Invariant), s.SpoolId }));
                }

                DrawLine("Generated automatically by ELVAZO-Print Station.", _textFont, Grey, 16);
                // Disposes the last page's graphics before saving; NewPage has already disposed
                // the graphics of earlier pages.
                _gfx.Dispose();

                using (var stream = new MemoryStream())
                {
                    // Passing false leaves the MemoryStream open so ToArray can read it.
                    _document.Save(stream, false);
                    return stream.ToArray();
                }
            }
        }

        private void NewPage()
        {
            _gfx?.Dispose();
            _page = _document.AddPage();
            _page.Size = PdfSharp.PageSize.A4;
            _gfx = XGraphics.FromPdfPage(_page);
            _y = Margin;
        }

        /// <summary>Starts a new page when the next <paramref name="height"/> points would cross the bottom margin.</summary>
        private bool EnsureRoom(double height)
        {
            // An A4 page is about 842 points high, so content may end at 792. At _y = 780, a
            // 20-point row would end at 800, so a new page starts and _y returns to 50. The method
            // returns true only when it started a page.
            if (_y + height <= _page.Height.Point - Margin) return false;
            NewPage();
            return true;
        }

        private void DrawLine(string text, XFont font, XColor color, double height)
        {
            EnsureRoom(height);
            // The text box spans the width between the margins, and null text draws as empty.
            _gfx.DrawString(text ?? "", font, new XSolidBrush(color), new XRect(Margin, _y, _page.Width.Point - 2 * Margin, height), XStringFormats.TopLeft);
            _y += height;
        }

        private void DrawFigure(string label, string value)
        {
            EnsureRoom(RowHeight);
            // The label takes a 220-point column, and the value is drawn in bold in the 200 points
            // to its right.
            _gfx.DrawString(label, _textFont, XBrushes.Black, new XRect(Margin, _y, 220, RowHeight), XStringFormats.CenterLeft);
            _gfx.DrawString(value, _boldFont, XBrushes.Black, new XRect(Margin + 220, _y, 200, RowHeight), XStringFormats.CenterLeft);
            _y += RowHeight;
        }

        /// <summary>A two-column table (Time, Spool ID) under a heading, like the mail's tables.</summary>
        private void DrawTable(string heading, IEnumerable<string[]> rows)
        {
            // Reserves 64 points for the heading, the header row and one data row, so a heading
            // never ends up alone at the foot of a page.
            EnsureRoom(24 + 2 * RowHeight);
            DrawLine(heading, _headingFont, Red, 24);
            DrawTableRow(new[] { "Time", "Spool ID" }, true);
            foreach (var row in rows)
            {
                // After a page break, the header row is drawn again at the top of the new page.
                if (EnsureRoom(RowHeight)) DrawTableRow(new[] { "Time", "Spool ID" }, true);
                DrawTableRow(row, false);
            }
            _y += 20;
        }

        private void DrawTableRow(string[] cells, bool header)
        {
            // The first column is 180 points wide, and the second takes the rest. On A4 that is
            // about 595 − 100 − 180 = 315 points.
            double[] widths = { 180, _page.Width.Point - 2 * Margin - 180 };
            double x = Margin;
            for (int i = 0; i < cells.Length; i++)
            {
                var cell = new XRect(x, _y, widths[i], RowHeight);
                // Header cells are filled before the border is drawn, so the border stays visible
                // on top of the fill.
                if (header) _gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(0xF8, 0xD7, 0xDA)), cell);
                _gfx.DrawRectangle(new XPen(XColor.FromArgb(0xDD, 0xDD, 0xDD), 0.5), cell);
                // The text is inset 6 points on each side, so its box is 12 points narrower than
                // the cell.
                _gfx.DrawString(cells[i] ?? "", header ? _boldFont : _textFont, header ? new XSolidBrush(XColor.FromArgb(0x72, 0x1C, 0x24)) : XBrushes.Black,
                    new XRect(x + 6, _y, widths[i] - 12, RowHeight), XStringFormats.CenterLeft);
                x += widths[i];
            }
            _y += RowHeight;
        }
    }
}
