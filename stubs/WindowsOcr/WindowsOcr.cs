// Stand-in for Windows' built-in OCR (Windows.Media.Ocr) and the few WinRT types WindowsOcrReader uses.
// Windows' OCR engine does not exist here: recognition is handed to Debian's tesseract
// (`tesseract - - -l <lang> tsv` on the image bytes), whose word boxes become OcrResult lines and words.
using System.Diagnostics;

namespace Windows.Foundation
{
    public readonly record struct Rect(double X, double Y, double Width, double Height);

    /// <summary>An asynchronous WinRT operation; here a wrapper around a Task.</summary>
    public sealed class AsyncOperation<T>(Task<T> task)
    {
        internal Task<T> Task { get; } = task;
    }

    public static class AsyncOperationExtensions
    {
        public static Task<T> AsTask<T>(this AsyncOperation<T> operation) => operation.Task;
    }
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        byte[] ReadAll();
    }

    internal sealed class MemoryRandomAccessStream(Stream stream) : IRandomAccessStream
    {
        public byte[] ReadAll()
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        public void Dispose() { }
    }

    public static class StreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new MemoryRandomAccessStream(stream);
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Storage.Streams;

    /// <summary>Holds the encoded image; tesseract decodes it itself.</summary>
    public sealed class SoftwareBitmap(byte[] encoded) : IDisposable
    {
        internal byte[] Encoded { get; } = encoded;
        public void Dispose() { }
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] _bytes;
        private BitmapDecoder(byte[] bytes) => _bytes = bytes;

        public static AsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
            new(Task.FromResult(new BitmapDecoder(stream.ReadAll())));

        /// <summary>
        /// WinRT's decoder yields decoded pixels. Here the bitmap only carries the bytes read from
        /// the stream, so an unreadable file only fails when tesseract runs.
        /// </summary>
        public AsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() => new(Task.FromResult(new SoftwareBitmap(_bytes)));
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed record OcrWord(string Text, Rect BoundingRect);

    public sealed record OcrLine(string Text, IReadOnlyList<OcrWord> Words);

    /// <summary>
    /// Unlike WinRT's OcrResult, this record has no Text or TextAngle, only Lines.
    /// </summary>
    public sealed record OcrResult(IReadOnlyList<OcrLine> Lines);

    public sealed class OcrEngine
    {
        private readonly string _language;
        private OcrEngine(string language) => _language = language;

        /// <summary>zh-Hans-* → chi_sim, en-* → eng; null when tesseract or that language is missing.</summary>
        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            var tag = language.LanguageTag;
            var code = tag.StartsWith("zh-Hans", StringComparison.OrdinalIgnoreCase) ? "chi_sim"
                : tag.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "eng" : null;
            if (code is null) return null;
            try
            {
                var (exit, output) = Run(["--list-langs"], null);
                return exit == 0 && output.Split('\n').Any(line => line.Trim() == code) ? new OcrEngine(code) : null;
            }
            catch
            {
                return null;
            }
        }

        public AsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new(Task.Run(() => Recognize(bitmap.Encoded)));

        private OcrResult Recognize(byte[] image)
        {
            var (exit, tsv) = Run(["-", "-", "-l", _language, "tsv"], image);
            // A tesseract failure throws from the task that RecognizeAsync returns.
            if (exit != 0) throw new InvalidOperationException("tesseract 识别失败");
            var lines = new List<(string Key, List<OcrWord> Words)>();
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var cols = row.TrimEnd('\r').Split('\t');
                if (cols.Length < 12 || cols[0] != "5" || string.IsNullOrWhiteSpace(cols[11])) continue;
                var key = $"{cols[2]}/{cols[3]}/{cols[4]}";
                var word = new OcrWord(cols[11].Trim(), new Rect(double.Parse(cols[6]), double.Parse(cols[7]), double.Parse(cols[8]), double.Parse(cols[9])));
                var line = lines.FirstOrDefault(item => item.Key == key);
                if (line.Words is null) lines.Add((key, [word]));
                else line.Words.Add(word);
            }
            return new OcrResult(lines.Select(line => new OcrLine(string.Join(" ", line.Words.Select(word => word.Text)), line.Words)).ToList());
        }

        private static (int Exit, string Output) Run(string[] args, byte[]? input)
        {
            var psi = new ProcessStartInfo("tesseract")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi)!;
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEndAsync();
            if (input is not null) process.StandardInput.BaseStream.Write(input);
            process.StandardInput.Close();
            process.WaitForExit();
            var output = stdout.Result;
            // 旧版 tesseract 把语言列表写到 stderr。
            return (process.ExitCode, output.Length > 0 ? output : stderr.Result);
        }
    }
}
