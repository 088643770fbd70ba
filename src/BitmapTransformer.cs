using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.DeepZoomTools
{
    /// <summary>
    /// Draws parts of input pictures into output pictures and writes them, with WPF imaging.
    /// </summary>
    internal class BitmapTransformer
    {
        /// <summary>
        /// Outputs are rendered at 96 dpi, where one device-independent unit is one pixel.
        /// </summary>
        internal const double OutputDpi = 96;

        internal static readonly PixelFormat OutputPixelFormat = PixelFormats.Pbgra32;

        /// <summary>
        /// Inputs are decoded at first use; a registered input that is not decoded yet holds null.
        /// </summary>
        private Dictionary<string, BitmapFrame> inputs = new Dictionary<string, BitmapFrame>();

        private Dictionary<string, Output> outputs = new Dictionary<string, Output>();

        public event EventHandler<StreamEventArgs> InputNeeded;

        public event EventHandler<StreamEventArgs> InputCompleted;

        public event EventHandler<StreamEventArgs> OutputNeeded;

        public event EventHandler<StreamEventArgs> OutputCompleted;

        /// <summary>
        /// Gets or sets whether decoded inputs are kept after Execute until CleanUp.
        /// </summary>
        public bool KeepImagesInCache { get; set; }

        /// <summary>
        /// Gets or sets whether outputs are rendered in stripes; outputs are always rendered whole.
        /// </summary>
        public bool StripingEnabled { get; set; }

        public void AddInput(string path)
        {
            if (!inputs.ContainsKey(path))
            {
                inputs.Add(path, null);
            }
        }

        /// <summary>
        /// Returns the decoded frame of an input, reading it through InputNeeded when that has a handler, else from the file.
        /// </summary>
        public BitmapFrame GetInput(string path)
        {
            BitmapFrame frame;
            if (inputs.TryGetValue(path, out frame) && frame != null)
            {
                return frame;
            }

            StreamEventArgs e = new StreamEventArgs(path);
            if (InputNeeded != null)
            {
                InputNeeded(this, e);
            }
            else
            {
                Uri uri = new Uri(path, UriKind.RelativeOrAbsolute);
                e.Stream = File.OpenRead(uri.IsAbsoluteUri ? uri.LocalPath : path);
            }

            // The frame decodes from a copy, so the given stream can be closed now while the
            // metadata stays readable.
            MemoryStream data = new MemoryStream();
            using (e.Stream)
            {
                e.Stream.CopyTo(data);
            }

            data.Position = 0;
            frame = BitmapFrame.Create(data, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (InputCompleted != null)
            {
                InputCompleted(this, e);
            }

            inputs[path] = frame;
            return frame;
        }

        /// <summary>
        /// Returns whether the input's pixel format has no alpha or every pixel's alpha is full.
        /// </summary>
        public bool IsOpaque(string path)
        {
            BitmapFrame input = GetInput(path);
            PixelFormat format = input.Format;
            if (input.Palette == null && format != PixelFormats.Bgra32 && format != PixelFormats.Pbgra32 &&
                format != PixelFormats.Rgba64 && format != PixelFormats.Prgba64 &&
                format != PixelFormats.Rgba128Float && format != PixelFormats.Prgba128Float)
            {
                return true;
            }

            // Read one row at a time, so a large picture needs no second copy of its pixels.
            FormatConvertedBitmap bgra = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, 0);
            byte[] row = new byte[bgra.PixelWidth * 4];
            for (int y = 0; y < bgra.PixelHeight; y++)
            {
                bgra.CopyPixels(new Int32Rect(0, y, bgra.PixelWidth, 1), row, row.Length, 0);
                for (int alpha = 3; alpha < row.Length; alpha += 4)
                {
                    if (row[alpha] != 255)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Registers an output; later calls for the same path change nothing.
        /// </summary>
        public void AddOutput(string path, int width, int height, double quality, ImageFormat format, Color background, bool copyMetadata)
        {
            if (!outputs.ContainsKey(path))
            {
                Output output = new Output();
                output.Width = width;
                output.Height = height;
                output.Quality = quality;
                output.Format = format;
                output.Background = background;
                output.CopyMetadata = copyMetadata;
                outputs.Add(path, output);
            }
        }

        /// <summary>
        /// Draws the inputRoi part of the input into outputRoi of the output, scaled when the sizes differ.
        /// </summary>
        public void AddTransformation(string input, string output, Rect inputRoi, Rect outputRoi)
        {
            Transformation transformation = new Transformation();
            transformation.Input = input;
            transformation.InputRoi = inputRoi;
            transformation.OutputRoi = outputRoi;
            outputs[output].Transformations.Add(transformation);
        }

        /// <summary>
        /// Renders and writes an output that gets no more transformations; a path never added is passed over.
        /// </summary>
        public void CloseOutput(string path)
        {
            Output output;
            if (outputs.TryGetValue(path, out output))
            {
                Write(path, output);
                outputs.Remove(path);
            }
        }

        /// <summary>
        /// Renders and writes every output still open.
        /// </summary>
        public void Execute()
        {
            foreach (KeyValuePair<string, Output> output in outputs)
            {
                Write(output.Key, output.Value);
            }

            outputs.Clear();
            if (!KeepImagesInCache)
            {
                inputs.Clear();
            }
        }

        /// <summary>
        /// Releases every input and output.
        /// </summary>
        public void CleanUp()
        {
            inputs.Clear();
            outputs.Clear();
        }

        private void Write(string path, Output output)
        {
            DrawingVisual visual = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(new SolidColorBrush(output.Background), null, new Rect(0, 0, output.Width, output.Height));
                foreach (Transformation transformation in output.Transformations)
                {
                    BitmapFrame input = GetInput(transformation.Input);

                    // Crop to the whole pixels that hold the region, then place the crop so that the
                    // region itself lands on outputRoi, and clip whatever the rounding adds.
                    Rect roi = transformation.InputRoi;
                    int left = Math.Max((int)Math.Floor(roi.Left), 0);
                    int top = Math.Max((int)Math.Floor(roi.Top), 0);
                    int right = Math.Min((int)Math.Ceiling(roi.Right), input.PixelWidth);
                    int bottom = Math.Min((int)Math.Ceiling(roi.Bottom), input.PixelHeight);
                    double scaleX = transformation.OutputRoi.Width / roi.Width;
                    double scaleY = transformation.OutputRoi.Height / roi.Height;
                    Rect target = new Rect(
                        transformation.OutputRoi.X + (left - roi.X) * scaleX,
                        transformation.OutputRoi.Y + (top - roi.Y) * scaleY,
                        (right - left) * scaleX,
                        (bottom - top) * scaleY);
                    context.PushClip(new RectangleGeometry(transformation.OutputRoi));
                    context.DrawImage(new CroppedBitmap(input, new Int32Rect(left, top, right - left, bottom - top)), target);
                    context.Pop();
                }
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(output.Width, output.Height, OutputDpi, OutputDpi, OutputPixelFormat);
            bitmap.Render(visual);

            BitmapEncoder encoder;
            switch (output.Format)
            {
                case ImageFormat.Jpg:
                    JpegBitmapEncoder jpeg = new JpegBitmapEncoder();
                    jpeg.QualityLevel = Math.Max(1, (int)Math.Round(output.Quality * 100));
                    encoder = jpeg;
                    break;
                case ImageFormat.Wdp:
                    WmpBitmapEncoder wmp = new WmpBitmapEncoder();
                    wmp.ImageQualityLevel = (float)output.Quality;
                    encoder = wmp;
                    break;
                default:
                    encoder = new PngBitmapEncoder();
                    break;
            }

            BitmapMetadata metadata = null;
            if (output.CopyMetadata && output.Transformations.Count > 0)
            {
                metadata = GetInput(output.Transformations[0].Input).Metadata as BitmapMetadata;
            }

            encoder.Frames.Add(BitmapFrame.Create(bitmap, null, metadata, null));

            StreamEventArgs e = new StreamEventArgs(path);
            if (OutputNeeded != null)
            {
                OutputNeeded(this, e);
            }
            else
            {
                e.Stream = File.Create(path);
            }

            using (e.Stream)
            {
                encoder.Save(e.Stream);
            }

            if (OutputCompleted != null)
            {
                OutputCompleted(this, e);
            }
        }

        private class Output
        {
            public int Width;
            public int Height;
            public double Quality;
            public ImageFormat Format;
            public Color Background;
            public bool CopyMetadata;
            public List<Transformation> Transformations = new List<Transformation>();
        }

        private class Transformation
        {
            public string Input;
            public Rect InputRoi;
            public Rect OutputRoi;
        }
    }
}
