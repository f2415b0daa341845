/*
 * Drives Form1 end to end from xUnit. Each test gets a new temporary folder as its current
 * directory and a shown form, so relative names such as a.docx and uncropped_out.xls land there
 * and are deleted afterwards. Files are added through the real open-file dialog, and message boxes
 * are read; in both cases a WinForms timer finds the modal form while the click's modal loop runs.
 * Inputs are zips of blank PNGs built by Office, and PictureSizes reads the result back with NPOI,
 * turning each sheet's picture anchor into a size in points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using uncropped;
using Xunit;

// Windows Forms under Mono wants one thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each job through the shown main window: controls found by name, buttons clicked, modal dialogs answered from a timer.
public class FormTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own GUID-named folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly Form1 form;

    public FormTests()
    {
        Directory.CreateDirectory(folder);
        // Relative paths in the tests, including the output workbook's name, resolve inside this
        // folder.
        Environment.CurrentDirectory = folder;
        form = new Form1();
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        // Moves out of the folder first, so it is not the current directory while it is deleted.
        Environment.CurrentDirectory = Path.GetTempPath();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void StartOpensTheMainWindow()
    {
        string title = null;
        // Application.Run blocks this thread, so the check runs from timer ticks inside Main's
        // message loop.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            var main = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
            // Until Run has shown its window, the tick waits for the next one.
            if (main == null) return;
            timer.Dispose();
            title = main.Text;
            // Closing the main window ends Application.Run, so Main returns and the title can be
            // checked.
            main.Close();
        };
        timer.Start();
        Program.Main();
        Assert.Equal("Uncropped Data Viewer", title);
    }

    [Fact]
    public void AddFilesListsEachPathOnce()
    {
        File.WriteAllText("a.docx", "");
        File.WriteAllText("b.docx", "");
        Add("a.docx", "b.docx");
        // Adding a.docx a second time must not list it twice; the list holds full paths.
        Add("a.docx");
        Assert.Equal(new[] { "a.docx", "b.docx" }.Select(Path.GetFullPath), Listed());
    }

    [Fact]
    public void ClearFilesEmptiesTheListAndTheSetBehindIt()
    {
        File.WriteAllText("a.docx", "");
        File.WriteAllText("b.docx", "");
        Add("a.docx");
        Click("bttnClear");
        Assert.Empty(Listed());
        Add("b.docx");
        Assert.Equal(new[] { Path.GetFullPath("b.docx") }, Listed());
    }

    [Fact]
    public void AboutLinkShowsTheAboutText()
    {
        // The reader is armed before the click; box fills once the about box appears.
        var box = OnDialog(null);
        // a LinkLabel has no PerformClick: the mouse clicks it on the X display
        var link = form.Controls.Find("linkLabel1", true)[0];
        // xdotool needs screen coordinates; 5,5 lands just inside the link's top-left corner.
        var point = link.PointToScreen(new Point(5, 5));
        Process.Start("xdotool", "mousemove " + point.X + " " + point.Y + " click 1");
        // Pumps messages for up to ten seconds, so the click arrives and the timer can read and
        // close the box.
        for (var end = DateTime.Now.AddSeconds(10); box.Count == 0 && DateTime.Now < end;)
            Application.DoEvents();
        Assert.Equal("Uncropped Image Revealer version 1.1", box[0]);
        Assert.StartsWith("This app is the property of Galvavo.", box[1]);
    }

    [Fact]
    public void ExtractImagesPutsEachImageOnItsOwnSheetScaledToFitAndAppendsOnTheNextRun()
    {
        Office("a.docx", new Size(400, 200), new Size(100, 300));
        Office("b.pptx", new Size(50, 50));
        Add("a.docx", "b.pptx");
        Click("bttnExtract");
        var sizes = PictureSizes();
        // The expected sizes fit each image within 528 points wide by 540 high, keeping its shape:
        // 400x200 becomes 528x264, 100x300 becomes 180x540 and 50x50 becomes 528x528. They are
        // sorted because the order of a.docx's two images is not checked.
        Assert.Equal(new[] { "180x540", "528x264", "528x528" }, sizes.OrderBy(s => s));
        // b.pptx was added last, so its picture must be on the last sheet.
        Assert.Equal("528x528", sizes.Last());
        var log = Log();
        Assert.EndsWith("a.docx succesfully processed", log[1]);
        Assert.EndsWith("b.pptx succesfully processed", log[2]);
        Assert.EndsWith("process finished", log.Last());
        Assert.False(Directory.Exists("temp"));

        Office("c.docx", new Size(30, 60));
        Click("bttnClear");
        Add("c.docx");
        Click("bttnExtract");
        // A second run must keep the earlier sheets and append one; 30x60 fits by height as
        // 270x540.
        Assert.Equal(sizes.Concat(new[] { "270x540" }), PictureSizes());
    }

    [Fact]
    public void ExtractImagesLogsAFileThatIsNoZipAndGoesOn()
    {
        // Plain text is not a zip, so this file must fail while the next one still yields its
        // picture.
        File.WriteAllText("bad.docx", "not a zip");
        Office("good.docx", new Size(400, 200));
        Add("bad.docx", "good.docx");
        Click("bttnExtract");
        var log = Log();
        Assert.Contains(log, line => line.EndsWith("bad.docx processing failed"));
        Assert.Contains(log, line => line.EndsWith("good.docx succesfully processed"));
        Assert.Equal(new[] { "528x264" }, PictureSizes());
    }

    [Fact]
    public void ExtractImagesWithNoFilesWarns()
    {
        var box = OnDialog(null);
        Click("bttnExtract");
        Assert.Equal(new[] { "Uncropped Data Viewer - Warning", "No files selected" }, box);
        // With no files, only the warning appears and no workbook is written.
        Assert.False(File.Exists("uncropped_out.xls"));
    }

    /// <summary>
    /// PerformClick runs the handler on this thread, so a modal dialog it opens blocks until the
    /// timer answers it.
    /// </summary>
    private void Click(string button) => ((Button)form.Controls.Find(button, true)[0]).PerformClick();

    private IEnumerable<string> Listed() => ((ListBox)form.Controls.Find("listBox1", true)[0]).Items.Cast<string>().ToList();

    private string[] Log() => form.Controls.Find("textBox1", true)[0].Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

    // Adds files through the real Add Files dialog: their names typed in its file-name box (not the filter's), then Open.
    private void Add(params string[] names)
    {
        OnDialog(dialog =>
        {
            // Each name is quoted and the names are joined by spaces, so several files are chosen
            // at once.
            All(dialog).OfType<ComboBox>().First(box => !box.Text.StartsWith("Office Files")).Text = string.Join(" ", names.Select(name => "\"" + name + "\""));
            All(dialog).OfType<Button>().First(button => button.Text == "Open").PerformClick();
        });
        // The click comes after the timer is armed, because the dialog blocks this thread.
        Click("bttnAdd");
    }

    // Answers the next modal dialog from a timer; without an answer it reads a message box's title and text and closes it.
    private static List<string> OnDialog(Action<Form> answer)
    {
        var box = new List<string>();
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            // The first modal open form is the dialog the pending click is blocked on.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog == null) return;
            // Disposing the timer here means it answers only one dialog.
            timer.Dispose();
            if (answer != null)
                answer(dialog);
            else
            {
                // Mono's message box holds its text in a field of its own
                box.Add(dialog.Text);
                box.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
                dialog.Close();
            }
        };
        timer.Start();
        // The list is still empty when returned; the timer fills it later, so callers read it
        // after their click.
        return box;
    }

    /// <summary>
    /// Lists every descendant, depth first, each control before its own children.
    /// </summary>
    private static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    // An Office file: a zip holding PNG images of the given sizes in a nested folder.
    private static void Office(string name, params Size[] images)
    {
        // Only the image sizes matter; the bitmaps stay blank.
        using (var zip = ZipFile.Open(name, ZipArchiveMode.Create))
            for (var i = 0; i < images.Length; i++)
                using (var bitmap = new Bitmap(images[i].Width, images[i].Height))
                using (var image = new MemoryStream())
                using (var entry = zip.CreateEntry("word/media/image" + i + ".png").Open())
                {
                    bitmap.Save(image, ImageFormat.Png);
                    // WriteTo copies the whole buffer whatever the position, so the stream needs
                    // no rewind.
                    image.WriteTo(entry);
                }
    }

    // The size in points of the one picture on each sheet of uncropped_out.xls, from its anchor on the sheet's even cells.
    private static List<string> PictureSizes()
    {
        using (var stream = File.OpenRead("uncropped_out.xls"))
        {
            var book = new HSSFWorkbook(stream);
            return Enumerable.Range(0, book.NumberOfSheets).Select(i =>
            {
                var sheet = book.GetSheetAt(i);
                // Single throws unless the sheet holds exactly one picture.
                var anchor = (HSSFClientAnchor)((HSSFPatriarch)sheet.DrawingPatriarch).Children.Single().Anchor;
                // Columns spanned, with the offsets in 1023ths, are multiplied by column 0's width
                // in points, which holds while every spanned column has that width.
                var width = (anchor.Col2 + anchor.Dx2 / 1023.0 - anchor.Col1 - anchor.Dx1 / 1023.0) * sheet.GetColumnWidthInPixels(0) * 0.75;
                // Rows use the default height, with the offsets in 255ths.
                var height = (anchor.Row2 + anchor.Dy2 / 255.0 - anchor.Row1 - anchor.Dy1 / 255.0) * sheet.DefaultRowHeightInPoints;
                // Rounding to whole points absorbs the truncation of the integer offsets.
                return Math.Round(width) + "x" + Math.Round(height);
            }).ToList();
        }
    }
}
