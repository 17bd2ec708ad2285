// Stand-in for the processor SDK's Crestron.SimplSharp.CrestronIO: only the members this project
// calls, handed on to .NET's System.IO. The processor writes paths with backslashes; they are
// mapped onto this machine's separator here.
using System;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static TextReader OpenText(string path)
        {
            string localPath = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            if (!System.IO.File.Exists(localPath))
            {
                throw new FileNotFoundException(localPath);
            }
            return new TextReader(System.IO.File.OpenText(localPath));
        }
    }

    public class TextReader : IDisposable
    {
        private readonly System.IO.TextReader reader;

        public TextReader(System.IO.TextReader reader)
        {
            this.reader = reader;
        }

        public string ReadLine()
        {
            return reader.ReadLine();
        }

        public string ReadToEnd()
        {
            return reader.ReadToEnd();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    public class StreamReader : TextReader
    {
        public StreamReader(System.IO.Stream stream)
            : base(new System.IO.StreamReader(stream))
        {
        }
    }

    public class MemoryStream : System.IO.MemoryStream
    {
    }

    public class FileNotFoundException : Exception
    {
        public FileNotFoundException()
        {
        }

        public FileNotFoundException(string message)
            : base(message)
        {
        }
    }
}
