// Stand-in for Excel's interop (Microsoft.Office.Interop.Excel and Microsoft.Office.Core): Excel is a
// host program that can't run here, so only the members that Form1 calls are given, and they hand the
// real work on to NPOI, whose HSSFWorkbook is the Excel 97-2003 (.xls) file.
using System;
using System.Drawing.Imaging;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoFalse = 0, msoCTrue = 1 }
}

namespace Microsoft.Office.Interop.Excel
{
    using Microsoft.Office.Core;

    public enum XlFileFormat { xlExcel8 = 56 }

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        // the sheets of the active workbook
        public Sheets Worksheets => Workbooks.Active.Sheets;

        /// <summary>
        /// This stub does nothing here, while Excel's Quit ends the Excel process.
        /// </summary>
        public void Quit() { }
    }

    public class Workbooks
    {
        internal Workbook Active;

        // a new book with one sheet
        public Workbook Add(object template)
        {
            Active = new Workbook(new HSSFWorkbook());
            Active.Book.CreateSheet();
            return Active;
        }

        public Workbook Open(string path)
        {
            using (var stream = File.OpenRead(path))
                return Active = new Workbook(new HSSFWorkbook(stream));
        }

        /// <summary>
        /// This only drops the active book, while Excel's Workbooks.Close closes every open
        /// workbook.
        /// </summary>
        public void Close() { Active = null; }
    }

    public class Workbook
    {
        internal readonly HSSFWorkbook Book;

        internal Workbook(HSSFWorkbook book)
        {
            Book = book;
            Sheets = new Sheets(book);
        }

        public Sheets Sheets { get; }

        // the HSSFWorkbook only writes the Excel 97-2003 format
        public void SaveAs(string path, XlFileFormat format)
        {
            // The format argument is ignored and the book is always written as .xls, whereas Excel
            // writes the format asked for.
            using (var stream = File.Create(path))
                Book.Write(stream);
        }

        // changes are written by SaveAs
        public void Close(bool saveChanges) { }
    }

    public class Sheets
    {
        private readonly HSSFWorkbook book;

        internal Sheets(HSSFWorkbook book) { this.book = book; }

        public int Count => book.NumberOfSheets;

        // 1-based, as in Excel
        public Worksheet this[int index] => new Worksheet(book.GetSheetAt(index - 1));

        public Worksheet Add(Worksheet After)
        {
            var sheet = book.CreateSheet();
            book.SetSheetOrder(sheet.SheetName, book.GetSheetIndex(After.Sheet) + 1);
            return new Worksheet(sheet);
        }
    }

    public class Worksheet
    {
        internal readonly ISheet Sheet;

        internal Worksheet(ISheet sheet) { Sheet = sheet; }

        public Shapes Shapes => new Shapes(Sheet);
    }

    public class Shapes
    {
        private readonly ISheet sheet;

        internal Shapes(ISheet sheet) { this.sheet = sheet; }

        // The picture is always stored in the book; left, top, width and height are in points.
        // An .xls holds only JPEG and PNG pictures, so any other format (a metafile too) is drawn and stored as PNG.
        public void AddPicture(string file, MsoTriState linkToFile, MsoTriState saveWithDocument, float left, float top, float width, float height)
        {
            var extension = Path.GetExtension(file).ToLowerInvariant();
            var jpeg = extension == ".jpg" || extension == ".jpeg";
            byte[] data;
            if (jpeg || extension == ".png")
                data = File.ReadAllBytes(file);
            else
                using (var image = System.Drawing.Image.FromFile(file))
                using (var bitmap = new System.Drawing.Bitmap(image))
                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    data = stream.ToArray();
                }
            var index = sheet.Workbook.AddPicture(data, jpeg ? PictureType.JPEG : PictureType.PNG);

            // A column left at the default width is drawn wider than its width in characters, so each column
            // the picture spans gets its width written; a pixel at 96 dpi is 0.75 points.
            Func<int, double> columnWidth = column =>
            {
                sheet.SetColumnWidth(column, sheet.GetColumnWidth(column));
                return sheet.GetColumnWidthInPixels(column) * 0.75;
            };
            Func<int, double> rowHeight = row => sheet.DefaultRowHeightInPoints;
            Locate(left, columnWidth, 1023, out var column1, out var dx1);
            Locate(left + width, columnWidth, 1023, out var column2, out var dx2);
            Locate(top, rowHeight, 255, out var row1, out var dy1);
            Locate(top + height, rowHeight, 255, out var row2, out var dy2);
            var anchor = new HSSFClientAnchor(dx1, dy1, dx2, dy2, column1, row1, column2, row2);
            sheet.CreateDrawingPatriarch().CreatePicture(anchor, index);
        }

        // The cell at the given points from the sheet's edge, and the offset in it in 1/units of its size.
        private static void Locate(double points, Func<int, double> size, int units, out int cell, out int offset)
        {
            for (cell = 0; points >= size(cell); cell++)
                points -= size(cell);
            offset = (int)(points / size(cell) * units);
        }
    }
}
