/*
 * A Stream whose every operation calls an optional delegate. An unset delegate makes Read, Seek,
 * Length and Position return 0, and turns Write, Flush, SetLength and the Position setter into
 * no-ops. CanRead, CanSeek and CanWrite report only whether the read, seek and write delegates are
 * set. CreatePassthrough fills the chosen delegates so they forward to another stream.
 */
using System;
using System.IO;

namespace Common
{
   public class LambdaStream : Stream
   {
      public Func<byte[], int, int, int> ReadOverride { get; set; }
      public Action<byte[], int, int> WriteOverride { get; set; }
      public Action CloseCallback { get; set; }
      public Func<long, SeekOrigin, long> SeekOverride { get; set; }
      public Action FlushOverride { get; set; }
      public Func<long> GetLengthOverride { get; set; }
      public Action<long> SetLengthOverride { get; set; }
      public Func<long> GetPositionOverride { get; set; }
      public Action<long> SetPositionOverride { get; set; }

      /// <summary>
      /// Bit flags combinable with |; ALL sets all eight, and READ | SEEK (5) forwards only reading
      /// and seeking.
      /// </summary>
      [Flags]
      public enum Passthrough
      {
         READ = 1,
         WRITE = 2,
         SEEK = 4,
         FLUSH = 8,
         GET_LENGTH = 16,
         SET_LENGTH = 32,
         GET_POSITION = 64,
         SET_POSITION = 128,
         ALL = 255
      }

      /// <summary>
      /// Each lambda captures innerStream and calls it directly. CloseCallback is never set, so
      /// closing the returned stream leaves innerStream open.
      /// </summary>
      public static Stream CreatePassthrough(Stream innerStream, Passthrough passthroughs)
      {
         var ls = new LambdaStream();
         if ((passthroughs & Passthrough.FLUSH) == Passthrough.FLUSH) ls.FlushOverride = () => innerStream.Flush();
         if ((passthroughs & Passthrough.GET_LENGTH) == Passthrough.GET_LENGTH) ls.GetLengthOverride = () => innerStream.Length;
         if ((passthroughs & Passthrough.GET_POSITION) == Passthrough.GET_POSITION) ls.GetPositionOverride = () => innerStream.Position;
         if ((passthroughs & Passthrough.READ) == Passthrough.READ) ls.ReadOverride = (buf, ofs, count) => innerStream.Read(buf, ofs, count);
         if ((passthroughs & Passthrough.SEEK) == Passthrough.SEEK) ls.SeekOverride = (ofs, origin) => innerStream.Seek(ofs, origin);
         if ((passthroughs & Passthrough.SET_LENGTH) == Passthrough.SET_LENGTH) ls.SetLengthOverride = value => innerStream.SetLength(value);
         if ((passthroughs & Passthrough.SET_POSITION) == Passthrough.SET_POSITION) ls.SetPositionOverride = pos => innerStream.Position = pos;
         if ((passthroughs & Passthrough.WRITE) == Passthrough.WRITE) ls.WriteOverride = (buf, ofs, count) => innerStream.Write(buf, ofs, count);
         return ls;
      }

      public override bool CanRead { get { return ReadOverride != null; } }
      /// <summary>
      /// CanSeek depends only on SeekOverride, so Position may still be settable when this is
      /// false.
      /// </summary>
      public override bool CanSeek { get { return SeekOverride != null; } }
      public override bool CanWrite { get { return WriteOverride != null; } }

      public override void Flush()
      {
         if (FlushOverride != null) FlushOverride();
      }

      /// <summary>
      /// Reports 0 when no length delegate is set, so callers cannot tell an empty stream from an
      /// unknown length.
      /// </summary>
      public override long Length { get { return GetLengthOverride != null ? GetLengthOverride() : 0; } }

      public override long Position
      {
         get { return GetPositionOverride != null ? GetPositionOverride() : 0; }
         set { if (SetPositionOverride != null) SetPositionOverride(value); }
      }

      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
      }

      /// <summary>
      /// The callback runs before base Close, which in Stream calls Dispose(true).
      /// </summary>
      public override void Close()
      {
         if (CloseCallback != null) CloseCallback();
         base.Close();
      }

      /// <summary>
      /// Without a delegate this returns 0, which callers read as end of stream.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count)
      {
         return ReadOverride != null ? ReadOverride(buffer, offset, count) : 0;
      }

      public override long Seek(long offset, SeekOrigin origin)
      {
         return SeekOverride != null ? SeekOverride(offset, origin) : 0;
      }

      public override void SetLength(long value)
      {
         if (SetLengthOverride != null) SetLengthOverride(value);
      }

      public override void Write(byte[] buffer, int offset, int count)
      {
         if (WriteOverride != null) WriteOverride(buffer, offset, count);
      }
   }
}
