// Stand-in for the WinRT PDF calls that FilePrint makes (Windows.Storage, Windows.Data.Pdf):
// only those members, rendering through Debian's poppler-utils (pdfinfo, pdftoppm).
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; private set; } = "";

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("file not found", path);
            return Task.FromResult(new StorageFile { Path = path });
        }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Memory = new();
        public void Seek(ulong position) => Memory.Position = (long)position;
        public void Dispose() => Memory.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this global::Windows.Storage.Streams.InMemoryRandomAccessStream stream) => stream.Memory;
    }
}

namespace Windows.Data.Pdf
{
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
    }

    public sealed class PdfDocument
    {
        string path = "";
        SizeF[] sizes = [];
        public uint PageCount => (uint)sizes.Length;

        // pdfinfo gives each page's size in points; WinRT gives it in 1/96 inch.
        public static async Task<PdfDocument> LoadFromFileAsync(Storage.StorageFile file)
        {
            var info = await Task.Run(() => Poppler.Run("pdfinfo", "-f 1 -l 100000 \"" + file.Path + "\"", null));
            var sizes = new List<SizeF>();
            foreach (Match m in Regex.Matches(Poppler.Text(info), @"(?m)^Page +\d+ size: +([\d.]+) x ([\d.]+) pts"))
                sizes.Add(new SizeF(float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 96 / 72,
                    float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 96 / 72));
            if (sizes.Count == 0) throw new InvalidOperationException("not a PDF file: " + file.Path);
            return new PdfDocument { path = file.Path, sizes = sizes.ToArray() };
        }

        public PdfPage GetPage(uint index) => new PdfPage(path, index, sizes[index]);
    }

    public sealed class PdfPage : IDisposable
    {
        readonly string path;
        readonly uint index;
        public SizeF Size { get; }

        internal PdfPage(string path, uint index, SizeF size) { this.path = path; this.index = index; Size = size; }

        // One page as PNG, scaled to the width asked for.
        public Task RenderToStreamAsync(Storage.Streams.InMemoryRandomAccessStream stream, PdfPageRenderOptions options)
            => Task.Run(() => Poppler.Run("pdftoppm", $"-png -singlefile -f {index + 1} -l {index + 1} -scale-to-x {options.DestinationWidth} -scale-to-y -1 \"{path}\"", stream.Memory));

        public void Dispose() { }
    }

    static class Poppler
    {
        public static string Text(byte[] output) => System.Text.Encoding.UTF8.GetString(output);

        // Runs a poppler tool and returns what it wrote, copying it to sink when one is given.
        public static byte[] Run(string tool, string arguments, Stream? sink)
        {
            var psi = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi)!;
            var error = p.StandardError.ReadToEndAsync();
            var output = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(output);
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(tool + ": " + error.Result.Trim());
            output.Position = 0;
            output.CopyTo(sink ?? Stream.Null);
            return output.ToArray();
        }
    }
}
