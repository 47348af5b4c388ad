using System.Drawing;
using System.Drawing.Printing;
using System.Text.RegularExpressions;

namespace PelreRio;

// print_file: the technician's own printer is the only printer the chat can
// reach, so files reach it through the machine — PDFs rendered locally by the
// built-in Windows PDF renderer (nothing uploaded), images drawn as-is.
static class FilePrint
{
    static readonly string[] Images = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };
    const int MaxPages = 20, Dpi = 300;

    // The one link this endpoint will fetch. A constant, not configuration.
    public const string LabelUrl = "https://labels.example/test-labels/";
    /// <summary>
    /// A bare lowercase file name ending in .pdf, 5 to 84 characters. There are no slashes, and it
    /// cannot start with a dot, so "../" and subfolders never match.
    /// </summary>
    static readonly Regex LabelName = new(@"^[a-z0-9][a-z0-9._-]{0,79}\.pdf$");

    /// <summary>
    /// Ordinal prefix match on the fixed folder; only the remainder is checked against the name
    /// pattern.
    /// </summary>
    public static bool IsLabelUrl(string url) => url != null && url.StartsWith(LabelUrl, StringComparison.Ordinal)
        && LabelName.IsMatch(url[LabelUrl.Length..]);

    // Fetch the fixed label PDF, save it locally, then print it. This is the
    // only network reach of print_file; anything else is refused.
    public static async Task<string> PrintUrl(string url, string printer)
    {
        if (!IsLabelUrl(url)) return "not printed: print_file only downloads test labels from "
                                   + LabelUrl;
        var dir = Path.Combine(Path.GetTempPath(), "ai-technician", "test-labels");
        Directory.CreateDirectory(dir);
        // The remainder passed IsLabelUrl, so it is a single file name and the file lands inside
        // dir. An earlier download of the same label is overwritten.
        var path = Path.Combine(dir, url[LabelUrl.Length..]);
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            File.WriteAllBytes(path, await http.GetByteArrayAsync(url));
        return await Print(path, printer);
    }

    public static async Task<string> Print(string path, string printer)
    {
        if (!File.Exists(path)) return $"file not found: {path}";
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext != ".pdf" && Array.IndexOf(Images, ext) < 0)
            return "print_file prints PDF and image files only. Read other files with run_powershell.";

        var pages = new List<Bitmap>();
        try
        {
            // StorageFile.GetFileFromPathAsync takes only absolute paths.
            if (ext == ".pdf") await RenderPdf(Path.GetFullPath(path), pages);
            else using (var bmp = new Bitmap(path)) pages.Add(new Bitmap(bmp));
            // RenderPdf throws before rendering a PDF over MaxPages, so this count check guards
            // whatever else fills pages.
            if (pages.Count > MaxPages)
                return $"not printed: {pages.Count} pages, print_file stops at {MaxPages}";
            PrintPages(pages, printer, Path.GetFileName(path));
            return $"sent {pages.Count} page(s) of {Path.GetFileName(path)} to {printer}";
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    // Windows.Data.Pdf renders through the Windows image stack, which decodes
    // JPEG2000 — PDF document scans come off copiers in that format.
    static async Task RenderPdf(string path, List<Bitmap> pages)
    {
        var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(path);
        var doc = await global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
        if (doc.PageCount > MaxPages)
            throw new InvalidOperationException($"{doc.PageCount} pages, print_file stops at {MaxPages}");
        for (uint i = 0; i < doc.PageCount; i++)
        using (var page = doc.GetPage(i))
        using (var ss = new global::Windows.Storage.Streams.InMemoryRandomAccessStream())
        {
            await page.RenderToStreamAsync(ss,
                new global::Windows.Data.Pdf.PdfPageRenderOptions {
                    // page.Size is in 1/96-inch units. A 612-unit-wide (8.5 in) page gives 612 /
                    // 96 * 300 = 1912 pixels, and the height follows the page's aspect ratio.
                    DestinationWidth = (uint)(page.Size.Width / 96 * Dpi) });
            // Rewind, because rendering leaves the position at the end of the stream.
            ss.Seek(0);
            using var s = ss.AsStream();
            using var bmp = new Bitmap(s);
            pages.Add(new Bitmap(bmp));             // detach from the disposed stream
        }
    }

    static void PrintPages(List<Bitmap> pages, string printer, string name)
    {
        using var doc = new PrintDocument();
        doc.PrinterSettings.PrinterName = printer;
        // IsValid is false when no installed printer has that name.
        if (!doc.PrinterSettings.IsValid) throw new InvalidOperationException($"no Windows printer named {printer}");
        doc.DocumentName = name;
        doc.PrintController = new StandardPrintController(); // no print dialogs
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        int i = 0;
        // PrintPage fires once per page. The counter i lives outside the handler so each call
        // draws the next bitmap.
        doc.PrintPage += (s, e) => {
            e.Graphics!.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The Graphics origin is the printable area's top-left, so the target rectangle starts
            // at 0,0.
            var area = e.PageSettings!.PrintableArea;
            e.Graphics.DrawImage(pages[i],
                Fit(pages[i].Size, new RectangleF(0, 0, area.Width, area.Height)));
            e.HasMorePages = ++i < pages.Count;
        };
        doc.Print();
    }

    // Fit inside the printable area, centred, aspect ratio kept.
    public static RectangleF Fit(SizeF image, RectangleF area)
    {
        // Takes the smaller ratio so both sides fit. A 200x100 image in 100x100 gives s = 0.5, so
        // 100x50 at y = 25.
        var s = Math.Min(area.Width / image.Width, area.Height / image.Height);
        var w = image.Width * s; var h = image.Height * s;
        return new RectangleF(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
    }

    /// <summary>
    /// Returns 0 when every case passes, 1 at the first failure.
    /// </summary>
    public static int Check()
    {
        if (Fit(new SizeF(200, 100), new RectangleF(0, 0, 100, 100)) != new RectangleF(0, 25, 100, 50)) return 1;
        if (Fit(new SizeF(100, 200), new RectangleF(0, 0, 400, 100)) != new RectangleF(175, 0, 50, 100)) return 1;
        if (!IsLabelUrl(LabelUrl + "test-label-4x6-ups.pdf")) return 1;
        // Covers path traversal, a wrong extension, an empty name, another host and a subfolder.
        foreach (var bad in new[] {
            LabelUrl + "../printer-drivers/x.pdf", LabelUrl + "a.exe", LabelUrl,
            "https://example.com/test-label-4x6-ups.pdf", LabelUrl + "sub/a.pdf" })
            if (IsLabelUrl(bad)) return 1;
        return 0;
    }
}
