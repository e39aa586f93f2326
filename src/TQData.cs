/*
 * Extracts named, zlib-compressed entries from the "tq.bin" archive. The archive is opened
 * read-only once, when the class is first used, and every call shares it. Each call rewinds to the
 * directory first, so callers need not track the position.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO.Compression;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
 
namespace renbezo
{
  // Used to obtain files from the archive
  static class TQData
  {
    private static readonly FileStream     dataFileStream = new FileStream("tq.bin"  , FileMode.Open, FileAccess.Read);
    private static readonly BinaryReader   reader         = new BinaryReader(dataFileStream, Encoding.ASCII);
    
    public static Stream GetFile(string name)
    {
      // Expand to 7 characters
      while (name.Length < 7) name += " ";
      // Convert to array to avoid method overhead in inner loop
      char[] name_arr = name.ToCharArray();
        
      dataFileStream.Position = 0;
      // Directory records are a 7-character space-padded name followed by an Int32 offset; a name
      // longer than seven characters never matches and ends in the exception.
      while (!reader.ReadChars(7).SequenceEqual(name_arr)) {
        if (dataFileStream.Position >= dataFileStream.Length) throw new System.ArgumentException("No file named " + name.Trim() + " in tq.bin");
        dataFileStream.Seek(4, SeekOrigin.Current);
      }
      dataFileStream.Position = reader.ReadInt32();
      // leaveOpen keeps the shared archive open, and the caller gets its own MemoryStream
      // positioned at 0.
      using (Stream zReader = new ZLibStream(dataFileStream, CompressionMode.Decompress, true)) {
        Stream returnStream = new MemoryStream();
        zReader.CopyTo(returnStream);
        returnStream.Position = 0;
        return returnStream;
      }
    }
  }
}
