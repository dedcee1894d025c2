// Stand-in for the native camera preview renderer, a media sink that draws camera frames into a
// WPF D3DImage. It is a renderer and is not rebuilt here: it keeps the canvas and size it is given
// and offers a media sink that renders nothing, so the preview shows its labels instead of frames.
// Recording does not go through it.
using System;
using System.Windows.Interop;
using Windows.Foundation.Collections;
using Windows.Media;

namespace CapturePreview.Native
{
    public sealed class CapturePreviewNative : IDisposable
    {
        private readonly D3DImage canvas;
        private readonly uint width;
        private readonly uint height;

        public CapturePreviewNative(D3DImage canvas, uint width, uint height)
        {
            this.canvas = canvas;
            this.width = width;
            this.height = height;
            MediaSink = new EmptyMediaSink();
        }

        public IMediaExtension MediaSink { get; }

        public void Dispose()
        {
        }

        private sealed partial class EmptyMediaSink : IMediaExtension
        {
            public void SetProperties(IPropertySet configuration)
            {
            }
        }
    }
}
