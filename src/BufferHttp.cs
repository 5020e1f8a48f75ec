using System;
using System.Text;

namespace GALRIVIO.JsonWebService
{
    /// <summary>
    /// Class to process string in buffer array.
    /// </summary>
    public class BufferHttp
    {
        /// <summary>
        /// Fixed capacity for the request line and headers. Header reads stop once Length reaches
        /// it; only body reading grows Buffer past it.
        /// </summary>
        public const int BufferSize = 61440; //60k
        public int Head;
        public int Length;

        /// <summary>
        /// Bytes still unread between Head and Length. It is zero once everything has been
        /// consumed.
        /// </summary>
        public int Remains{
            get{
                return Length - Head;
            }
        }

        public byte[] Buffer = new byte[BufferSize];
        public void ResetHead()
        {
            Head = 0;
        }

        /// <summary>
        /// Set header and lenth to 0.
        /// </summary>
        public void Clear()
        {
            Head = 0;
            Length = 0;
        }

        /// <summary>
        /// Read the next line
        /// </summary>
        /// <returns></returns>
        public string ReadLine()
        {
            // Null, not "", marks the end of the data. A blank line returns "".
            if (Head == Length) return null; // there is nothing to read.
            int start = Head;
            // Stops at either CR or LF, so lines ending in "\r\n", "\n" or a bare "\r" are all
            // split.
            while (Head < Length && Buffer[Head] != 13 && Buffer[Head] != 10)
            {
                Head++;
            }
            string line = Encoding.UTF8.GetString(Buffer, start, Head - start);
            if (Head < Length && Buffer[Head] == 13) Head++; //get \r out
            if (Head < Length && Buffer[Head] == 10) Head++; //get \n out
            return line;
        }

        /// <summary>
        /// True when the buffer holds an empty line, the end of the headers.
        /// </summary>
        public bool HasEmptyLine()
        {
            // Decodes the whole filled region on every call, so each wait loop rescans from the
            // start after each read.
            string text = Encoding.UTF8.GetString(Buffer, 0, Length);
            return text.Contains("\n\r\n") || text.Contains("\n\n");
        }

        /// <summary>
        /// Resd from head to the last.
        /// </summary>
        /// <returns>Everything from Head to Length</returns>
        public string ReadToEnd()
        {
            if (Head == Length) return null;
            string line = Encoding.UTF8.GetString(Buffer, Head, Length - Head);
            Head = Length;
            return line;
        }
    }

    /// <summary>
    /// Interface for export request project
    /// </summary>
    public interface IProcessRequest
    {
        bool Process(MyHttpRequest request);
    }
}
