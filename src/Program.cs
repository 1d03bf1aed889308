using System;
using System.Windows.Forms;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace Licensing
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Zatrzymanie programu, jeżeli nie ma licencji
            if (!LicenseManager.CheckActivation()) return;

            string inputFile = args != null && args.Length > 0 ? args[0] : null;
            Application.Run(new UpdateForm(inputFile));
        }
    }

    public static class PdfCropMarks
    {
        // Współczynniki konwersji i wymiary papieru
        private const double PointsPerMm = 2.834645669291339; // 1 mm = 2.8346 punktów PDF
        private const double OverlapMm = 5.0;
        private const double MarginMm = 30.0;
        private const double TileWidthMm = 180.0;
        private const double TileHeightMm = 297.0;

        /// <summary>
        /// Dodaje znaczniki krojenia do każdej strony pliku PDF i zapisuje go w miejscu.
        /// Zwraca false, gdy pliku nie udało się otworzyć lub zapisać.
        /// </summary>
        public static bool AddMarksToPdf(string filePath)
        {
            try
            {
                using (PdfDocument document = PdfReader.Open(filePath, PdfDocumentOpenMode.Modify))
                {
                    foreach (PdfPage page in document.Pages)
                    {
                        using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        {
                            // Pobieramy pola i rotację strony
                            int rotation = page.Rotate % 360;
                            if (rotation < 0) rotation += 360;

                            double width = page.Width.Point;
                            double height = page.Height.Point;

                            DrawMarks(gfx, width, height, rotation);
                        }
                    }
                    document.Save(filePath);
                }
                return true;
            }
            catch 
            {
                // Znaczniki nie zostały dodane
                return false;
            }
        }

        /// <summary>
        /// Rysuje wektorowe znaczniki krojenia (lokalizację domyślną bez uwzględnienia rotacji).
        /// </summary>
        public static void DrawMarks(XGraphics gfx, double pageWidth, double pageHeight)
        {
            DrawMarks(gfx, pageWidth, pageHeight, 0);
        }

        /// <summary>
        /// Rysuje wektorowe znaczniki krojenia, dostosowane do bieżącej rotacji fizycznej strony (0, 90, 180, 270).
        /// </summary>
        private static void DrawMarks(XGraphics gfx, double pageWidth, double pageHeight, int rotation)
        {
            // Wymiary bazowe strony PDF przed obrotem
            double baseWidth = (rotation == 90 || rotation == 270) ? pageHeight : pageWidth;
            double baseHeight = (rotation == 90 || rotation == 270) ? pageWidth : pageHeight;
            
            double tileOverlap = OverlapMm * PointsPerMm;
            double zeroXAbsolute = MarginMm * PointsPerMm;
            double tileWidth = TileWidthMm * PointsPerMm;
            double tileHeight = TileHeightMm * PointsPerMm;

            // Grubość linii: 0.5 punktu, szary kolor dyskretny
            XPen pen = new XPen(XColors.DimGray, 0.5);

            // ZNACZNIKI PIONOWE PRZY KRAWĘDZI y = wysokość bazowa
            if (baseWidth > zeroXAbsolute + tileWidth)
            {
                double startRightX = baseWidth - tileWidth;
                DrawLine(gfx, pen, startRightX, baseHeight, startRightX, baseHeight - tileOverlap, pageWidth, pageHeight, rotation);
                DrawLine(gfx, pen, zeroXAbsolute, baseHeight, zeroXAbsolute, baseHeight - tileOverlap, pageWidth, pageHeight, rotation);
                
                double range = startRightX - zeroXAbsolute;
                int pieceCount = (int)Math.Ceiling(range / tileWidth);
                if (pieceCount > 1)
                {
                    double pieceStep = range / pieceCount;
                    for (int i = 1; i < pieceCount; i++)
                    {
                        double markX = startRightX - (i * pieceStep);
                        DrawLine(gfx, pen, markX, baseHeight, markX, baseHeight - tileOverlap, pageWidth, pageHeight, rotation);
                    }
                }
            }
            else if (baseWidth > zeroXAbsolute)
            {
                DrawLine(gfx, pen, zeroXAbsolute, baseHeight, zeroXAbsolute, baseHeight - tileOverlap, pageWidth, pageHeight, rotation);
            }

            // ZNACZNIKI POZIOME NA LEWEJ I PRAWEJ KRAWĘDZI PAPIERU
            if (baseHeight > tileHeight)
            {
                double currentY = baseHeight - tileHeight;
                while (currentY >= 0.0)
                {
                    DrawLine(gfx, pen, baseWidth, currentY, baseWidth - tileOverlap, currentY, pageWidth, pageHeight, rotation);
                    DrawLine(gfx, pen, 0.0, currentY, tileOverlap, currentY, pageWidth, pageHeight, rotation);
                    currentY -= tileHeight;
                }
            }
        }

        /// <summary>
        /// Pomocnicza metoda do rysowania wektorowych linii po transformacji ich współrzędnych absolutnych do fizycznego układu strony.
        /// </summary>
        private static void DrawLine(XGraphics gfx, XPen pen, double baseX1, double baseY1, double baseX2, double baseY2, double pageWidth, double pageHeight, int rotation)
        {
            XPoint p1 = TransformPoint(baseX1, baseY1, pageWidth, pageHeight, rotation);
            XPoint p2 = TransformPoint(baseX2, baseY2, pageWidth, pageHeight, rotation);
            gfx.DrawLine(pen, p1, p2);
        }

        /// <summary>
        /// Mapuje logiczne punkty układu strony na fizyczne współrzędne strony obróconej (Rotate 0/90/180/270).
        /// </summary>
        private static XPoint TransformPoint(double x, double y, double pageWidth, double pageHeight, int rotation)
        {
            switch (rotation)
            {
                case 90:
                    return new XPoint(y, pageHeight - x);
                case 180:
                    return new XPoint(pageWidth - x, pageHeight - y);
                case 270:
                    return new XPoint(pageWidth - y, x);
                case 0:
                default:
                    return new XPoint(x, y);
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ResourceStrings
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResourceStrings()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Licensing.ResourceStrings", typeof(ResourceStrings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
    }
}
