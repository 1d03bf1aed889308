using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Licensing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Xunit;

public class MarksTests
{
    /// <summary>Writes a one-page PDF of the given size in millimetres and rotation.</summary>
    public static string MakePdf(string path, double widthMm, double heightMm, int rotate = 0)
    {
        using (var document = new PdfDocument())
        {
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(widthMm);
            page.Height = XUnit.FromMillimeter(heightMm);
            page.Rotate = rotate;
            document.Save(path);
        }
        return path;
    }

    /// <summary>The page's line segments as they are seen, in points from the top left corner, rounded.</summary>
    static List<string> SeenLines(string path)
    {
        using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Import))
        {
            var page = document.Pages[0];
            double height = page.MediaBox.Height;
            var points = ContentReader.ReadContent(page).OfType<COperator>().Where(op => op.OpCode.Name == "m" || op.OpCode.Name == "l")
                .Select(op => op.Operands.Select(o => o is CInteger i ? i.Value : ((CReal)o).Value).ToArray())
                .Select(p => page.Rotate == 90 ? $"{Math.Round(p[1])},{Math.Round(p[0])}" : $"{Math.Round(p[0])},{Math.Round(height - p[1])}").ToList();
            return Enumerable.Range(0, points.Count / 2).Select(i => points[2 * i] + "-" + points[2 * i + 1]).OrderBy(s => s).ToList();
        }
    }

    [Fact]
    public void LargePagesGetEdgeMarksAlsoWhenRotatedSmallOnlyTheMarginMark()
    {
        string landscape = MakePdf(Path.GetTempFileName(), 1189, 841), rotated = MakePdf(Path.GetTempFileName(), 841, 1189, 90), small = MakePdf(Path.GetTempFileName(), 148, 210);
        string text = Path.GetTempFileName();
        File.WriteAllText(text, "not a pdf");
        try
        {
            foreach (string path in new[] { landscape, rotated, small, text }) PdfCropMarks.AddMarksToPdf(path);

            // A0 landscape: 3370 x 2384 points; the 30 mm mark, the one 180 mm from the right edge
            // and five between them at the bottom edge, and a mark on both side edges every 297 mm up.
            var expected = new[] { 85, 548, 1010, 1473, 1935, 2398, 2860 }.Select(x => $"{x},2384-{x},2370")
                .Concat(new[] { 1542, 700 }.SelectMany(y => new[] { $"0,{y}-14,{y}", $"3370,{y}-3356,{y}" }))
                .OrderBy(s => s);
            Assert.Equal(expected, SeenLines(landscape));
            Assert.Equal(expected, SeenLines(rotated));
            Assert.Equal(new[] { "85,595-85,581" }, SeenLines(small));
            Assert.Equal("not a pdf", File.ReadAllText(text));
        }
        finally { foreach (string path in new[] { landscape, rotated, small, text }) File.Delete(path); }
    }
}
