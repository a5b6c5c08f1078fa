// Stands in for Nancy 1.x in this project (Nancy is not served by NuGet here): only the members A3Bridge calls.
using System.IO;
using System.Text;

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        // The whole stream as UTF-8 text, from the start when the stream can seek.
        public static string AsString(this Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
