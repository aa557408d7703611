/*
 * Wraps another stream and passes each read, write, seek, length, flush and close call straight
 * through to it. MEF creates a new instance for each request and supplies an event aggregator.
 * Stream must be set before any member is called, because every override reads it.
 */
using System.ComponentModel.Composition;
using System.IO;
using Microsoft.Practices.Prism.Events;

namespace Infrastructure.FileManager
{
    [PartCreationPolicy(CreationPolicy.NonShared), Export()]
    public class NotifyingStream : Stream
    {
        [ImportingConstructor]
        public NotifyingStream(IEventAggregator eventAggregator)
        {
            this.eventor = eventAggregator;
        }

        protected IEventAggregator eventor { get; set; }

        /// <summary>
        /// FileManager.Open sets this to the FileStream it has just opened.
        /// </summary>
        public Stream Stream { get; set; }
        public override bool CanRead { get { return this.Stream.CanRead; } }
        public override bool CanSeek { get { return this.Stream.CanSeek; } }
        public override bool CanWrite { get { return this.Stream.CanWrite; } }
        public override long Length { get { return this.Stream.Length; } }
        public override long Position { get { return this.Stream.Position; } set { this.Stream.Position = value; } }
        /// <summary>
        /// Stream.Dispose calls Close, so disposing the wrapper also closes the wrapped stream.
        /// </summary>
        public override void Close()
        {
            this.Stream.Close();
        }
        public override void Flush()
        {
            this.Stream.Flush();
        }
        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.Stream.Read(buffer, offset, count);
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            return this.Stream.Seek(offset, origin);
        }
        public override void SetLength(long value)
        {
            this.Stream.SetLength(value);
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            this.Stream.Write(buffer, offset, count);
        }
    }
}
