/*
 * Plays multi-frame image bytes by decoding each frame with SkiaSharp into a WriteableBitmap that
 * becomes the image's Source, and shows Fallback when there is nothing animated to play.
 * LoadAnimation runs on attach and on every Animation change. It first frees what was held, then
 * creates the codec, rejects single-frame or oversized images, allocates buffers, shows frame 0
 * and starts the timer. Each timer tick calls Advance, which draws the current frame and sets the
 * next interval from that frame's duration. Release stops the timer and disposes the native
 * objects on detach and on any decode failure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Runtime.InteropServices;

namespace VelteLin.UI.Controls
{
    public sealed class AnimatedBoardImage : Image
    {
        public static readonly StyledProperty<byte[]?> AnimationProperty =
            AvaloniaProperty.Register<AnimatedBoardImage, byte[]?>(nameof(Animation));
        public static readonly StyledProperty<IImage?> FallbackProperty =
            AvaloniaProperty.Register<AnimatedBoardImage, IImage?>(nameof(Fallback));

        /// <summary>
        /// The 100 ms value only holds until Advance sets the interval from the first frame's
        /// duration.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
        /// <summary>
        /// These fields are created together in LoadAnimation and cleared together in Release;
        /// Advance does nothing while any of them is null.
        /// </summary>
        private SKData? _data;
        private SKCodec? _codec;
        private SKBitmap? _pixels;
        private WriteableBitmap? _frame;
        private byte[]? _buffer;
        private int _frameIndex;

        public byte[]? Animation
        {
            get => GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public IImage? Fallback
        {
            get => GetValue(FallbackProperty);
            set => SetValue(FallbackProperty, value);
        }

        public AnimatedBoardImage() => _timer.Tick += (_, _) => Advance();

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == AnimationProperty)
                LoadAnimation();
            // While a codec is active, decoded frames own Source, so Fallback is only applied
            // directly when nothing is animating.
            if (change.Property == FallbackProperty && _codec is null)
                Source = Fallback;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            LoadAnimation();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            Release();
            base.OnDetachedFromVisualTree(e);
        }

        private void Release()
        {
            _timer.Stop();
            // Source is pointed back at Fallback before the frame bitmap is disposed.
            Source = Fallback;
            _frame?.Dispose();
            _frame = null;
            _pixels?.Dispose();
            _pixels = null;
            _codec?.Dispose();
            _codec = null;
            _data?.Dispose();
            _data = null;
            _buffer = null;
        }

        private void LoadAnimation()
        {
            Release();
            if (Animation is not { Length: > 0 })
                return;
            try
            {
                // The codec reads from this native copy, which is why Release disposes the codec
                // before the data.
                _data = SKData.CreateCopy(Animation);
                _codec = SKCodec.Create(_data);
                // Still images and single-frame images are left to Fallback.
                if (_codec is null || _codec.FrameCount < 2)
                {
                    Release();
                    return;
                }
                var info = new SKImageInfo(_codec.Info.Width, _codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
                // The long product avoids int overflow; 4000x4000 (exactly 16,000,000 pixels)
                // passes, while 4001x4000 is rejected.
                if ((long)info.Width * info.Height > 16_000_000)
                {
                    Release();
                    return;
                }
                _pixels = new SKBitmap(info);
                _frame = new WriteableBitmap(new PixelSize(info.Width, info.Height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                _buffer = new byte[info.BytesSize];
                _frameIndex = 0;
                // Shows the first frame at once instead of waiting for the first tick.
                Advance();
                _timer.Start();
            }
            catch
            {
                // Any exception during setup leaves the control showing Fallback.
                Release();
            }
        }

        private void Advance()
        {
            if (_codec is null || _pixels is null || _frame is null || _buffer is null)
                return;
            // While hidden, the frame index does not advance and the timer keeps ticking at its
            // last interval.
            if (!IsEffectivelyVisible)
                return;
            var result = _codec.GetPixels(_pixels.Info, _pixels.GetPixels(), new SKCodecOptions(_frameIndex));
            // IncompleteInput is accepted, so a partly decoded frame is still drawn.
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            {
                Release();
                return;
            }
            Marshal.Copy(_pixels.GetPixels(), _buffer, 0, _buffer.Length);
            using (var target = _frame.Lock())
            {
                // Rows are copied one at a time because the target's stride can differ from the
                // source RowBytes; each row copies Width*4 bytes, four per Bgra8888 pixel.
                for (var row = 0; row < _pixels.Height; row++)
                    Marshal.Copy(_buffer, row * _pixels.RowBytes, target.Address + row * target.RowBytes, _pixels.Width * 4);
            }
            // The same bitmap is updated in place, so Source is reassigned and the visual
            // invalidated to force a redraw.
            Source = _frame;
            InvalidateVisual();
            // Frame durations below 30 ms are clamped, so a duration of 0 waits 30 ms and 80 waits
            // 80 ms.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(30, _codec.FrameInfo[_frameIndex].Duration));
            // Wraps around, so with three frames the index runs 0, 1, 2, 0.
            _frameIndex = (_frameIndex + 1) % _codec.FrameCount;
        }
    }
}
