using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage.Streams;

namespace Qualanix.Common.Helpers
{
    /// <summary>
    /// Records a capture item into an MP4 stream: captured frames are cropped to the bounds and fed
    /// through a MediaStreamSource to a MediaTranscoder.
    /// </summary>
    public sealed class Encoder : IDisposable
    {
        public event EventHandler<EncoderEventArgs> EncodeFailed;

        private readonly IDirect3DDevice _device;
        private readonly ID3D11Device _d3dDevice;
        private readonly ID3D11DeviceContext _d3dContext;
        private readonly GraphicsCaptureItem _item;
        private readonly Windows.Foundation.Rect _bounds;
        private readonly TimeSpan _startTime;
        private readonly AutoResetEvent _frameArrived = new AutoResetEvent(false);
        private Direct3D11CaptureFramePool _framePool;
        private GraphicsCaptureSession _session;
        private MediaStreamSource _mediaStreamSource;
        private Task _transcoding;
        private Box _crop;
        private uint _width;
        private uint _height;
        private volatile bool _closed;

        /// <summary>
        /// bounds is the part of the item to record in fractions of its size; startTime is a
        /// Stopwatch timestamp, and frame times count from it.
        /// </summary>
        public Encoder(IDirect3DDevice device, GraphicsCaptureItem item, Windows.Foundation.Rect bounds, long startTime)
        {
            _device = device;
            _d3dDevice = Direct3D11Helper.GetDevice(device);
            _d3dContext = _d3dDevice.ImmediateContext;
            _item = item;
            _bounds = bounds;
            _startTime = TimeSpan.FromSeconds((double)startTime / Stopwatch.Frequency);
        }

        /// <summary>
        /// Returns once encoding runs; a failure after that raises EncodeFailed.
        /// </summary>
        public async Task EncodeAsync(IRandomAccessStream stream, MediaEncodingProfile profile, bool hardwareAcceleration)
        {
            var size = _item.Size;
            int left = (int)(_bounds.X * size.Width);
            int top = (int)(_bounds.Y * size.Height);
            _width = (uint)Math.Min((int)(_bounds.Width * size.Width), size.Width - left) & ~1u;
            _height = (uint)Math.Min((int)(_bounds.Height * size.Height), size.Height - top) & ~1u;
            _crop = new Box(left, top, 0, left + (int)_width, top + (int)_height, 1);

            // The source has no audio. The output keeps the recorded area's aspect and is never
            // larger than the area.
            profile.Audio = null;
            if (profile.Video.Height == 0 || profile.Video.Height > _height)
            {
                profile.Video.Height = _height;
            }
            profile.Video.Width = (uint)((ulong)_width * profile.Video.Height / _height) & ~1u;

            var videoProperties = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, _width, _height);
            _mediaStreamSource = new MediaStreamSource(new VideoStreamDescriptor(videoProperties));
            _mediaStreamSource.BufferTime = TimeSpan.Zero;
            _mediaStreamSource.SampleRequested += OnSampleRequested;

            var transcoder = new MediaTranscoder { HardwareAccelerationEnabled = hardwareAcceleration };
            PrepareTranscodeResult prepared = await transcoder.PrepareMediaStreamSourceTranscodeAsync(_mediaStreamSource, stream, profile);
            if (!prepared.CanTranscode)
            {
                throw new Exception("Transcode failed: " + prepared.FailureReason);
            }

            _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            _framePool.FrameArrived += (pool, args) => _frameArrived.Set();
            _session = _framePool.CreateCaptureSession(_item);
            _session.StartCapture();

            _transcoding = prepared.TranscodeAsync().AsTask().ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    OnEncodeFailed(task.Exception.InnerException);
                }
            });
        }

        /// <summary>
        /// Ends the frames and waits until the transcoder has finished writing the stream.
        /// </summary>
        public void Stop()
        {
            _closed = true;
            _frameArrived.Set();
            _transcoding?.Wait();
        }

        public void Dispose()
        {
            _closed = true;
            _frameArrived.Set();
            _session?.Dispose();
            _framePool?.Dispose();
            _d3dContext.Dispose();
            _d3dDevice.Dispose();
        }

        /// <summary>
        /// Answers each request with the next captured frame; after Stop a null sample ends the
        /// stream.
        /// </summary>
        private void OnSampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
        {
            try
            {
                using (Direct3D11CaptureFrame frame = WaitForFrame())
                {
                    args.Request.Sample = frame == null ? null : CreateSample(frame);
                }
            }
            catch (Exception e)
            {
                args.Request.Sample = null;
                OnEncodeFailed(e);
            }
        }

        private Direct3D11CaptureFrame WaitForFrame()
        {
            while (!_closed)
            {
                Direct3D11CaptureFrame frame = _framePool.TryGetNextFrame();
                if (frame != null)
                {
                    return frame;
                }
                _frameArrived.WaitOne();
            }
            return null;
        }

        /// <summary>
        /// Copies the recorded area of the frame into a texture of its own, which the transcoder
        /// keeps until it has encoded it.
        /// </summary>
        private MediaStreamSample CreateSample(Direct3D11CaptureFrame frame)
        {
            var description = new Texture2DDescription(Format.B8G8R8A8_UNorm, _width, _height, 1, 1, BindFlags.ShaderResource | BindFlags.RenderTarget);
            using (ID3D11Texture2D source = Direct3D11Helper.GetTexture(frame.Surface))
            using (ID3D11Texture2D cropped = _d3dDevice.CreateTexture2D(description))
            {
                _d3dContext.CopySubresourceRegion(cropped, 0, 0, 0, 0, source, 0, _crop);
                return MediaStreamSample.CreateFromDirect3D11Surface(Direct3D11Helper.CreateSurface(cropped), frame.SystemRelativeTime - _startTime);
            }
        }

        /// <summary>
        /// Raised on the thread pool: the handlers stop the encoder, and Stop waits for the
        /// transcode whose thread met the failure.
        /// </summary>
        private void OnEncodeFailed(Exception e)
        {
            Task.Run(() => EncodeFailed?.Invoke(this, new EncoderEventArgs(EncoderEventStatus.Failed, e.Message)));
        }
    }
}
