/*
 * Loads one image file, shows it at its own pixel size under an ink canvas where the user draws
 * red strokes, and on save renders the image and strokes into a new PNG in a temp folder, exposing
 * its path through SavedImagePath and returning DialogResult true. The surface, image and canvas
 * all share the bitmap's pixel size, so stroke coordinates are image pixel coordinates. Zoom is
 * applied only through a scale transform and never reaches the saved output. Loading runs in the
 * Loaded handler, so saving before a successful load throws and is reported to the user.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SelriZa.UI.Views
{
    public partial class KnowledgeImageAnnotationWindow : Window
    {
        private readonly string _sourcePath;
        /// <summary>
        /// Stays null until loading succeeds; SaveAnnotatedCopy refuses to render while it is null.
        /// </summary>
        private BitmapSource? _sourceBitmap;
        private int _imagePixelWidth;
        private int _imagePixelHeight;
        /// <summary>
        /// Keeps 1 if loading fails, so the fit button then shows the surface at actual size.
        /// </summary>
        private double _fitZoom = 1d;
        /// <summary>
        /// Set only while SetZoom writes the slider, so SliderZoom_ValueChanged ignores the event
        /// that write raises instead of calling SetZoom again.
        /// </summary>
        private bool _updatingZoomSlider;

        /// <summary>
        /// Assigned only by the save button; it stays null when the window is cancelled or closed
        /// another way.
        /// </summary>
        public string? SavedImagePath { get; private set; }

        public KnowledgeImageAnnotationWindow(string sourcePath)
        {
            _sourcePath = sourcePath;
            InitializeComponent();
            Loaded += KnowledgeImageAnnotationWindow_Loaded;
        }

        private void KnowledgeImageAnnotationWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var bitmap = LoadBitmap(_sourcePath);
                _sourceBitmap = bitmap;
                _imagePixelWidth = bitmap.PixelWidth;
                _imagePixelHeight = bitmap.PixelHeight;

                // Sizing all three layers to the pixel dimensions makes ink point (x, y) land on
                // pixel (x, y) when SaveAnnotatedCopy renders at 96 DPI.
                annotationSurface.Width = _imagePixelWidth;
                annotationSurface.Height = _imagePixelHeight;
                baseImage.Width = _imagePixelWidth;
                baseImage.Height = _imagePixelHeight;
                inkCanvas.Width = _imagePixelWidth;
                inkCanvas.Height = _imagePixelHeight;
                baseImage.Source = bitmap;

                ConfigurePen();
                // For a 1760x1040 image the fit is min(880/1760, 520/1040) = 0.5; for 400x300 it
                // would be min(2.2, 1.73), which is capped to 1.
                _fitZoom = CalculateFitZoom(
                    _imagePixelWidth,
                    _imagePixelHeight,
                    maxWidth: 880,
                    maxHeight: 520);
                SetZoom(_fitZoom);
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Gorsel acilamadi.";
                MessageBox.Show(
                    this,
                    "Gorsel acilamadi: " + ex.Message,
                    "Gorsel Isaretle",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void SliderPenSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Slider events can fire while InitializeComponent is still running, before inkCanvas
            // has been assigned.
            if (inkCanvas is null)
            {
                return;
            }

            ConfigurePen();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            // Each click removes only the most recent stroke; an empty canvas is left alone.
            if (inkCanvas.Strokes.Count > 0)
            {
                inkCanvas.Strokes.RemoveAt(inkCanvas.Strokes.Count - 1);
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            inkCanvas.Strokes.Clear();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each save writes a new GUID-named file, so earlier saves are never overwritten;
                // creating an existing folder is harmless.
                var outputFolder = Path.Combine(
                    Path.GetTempPath(),
                    "SelriZa",
                    "KnowledgeImages");
                Directory.CreateDirectory(outputFolder);

                SavedImagePath = Path.Combine(
                    outputFolder,
                    Guid.NewGuid().ToString("N") + ".png");

                SaveAnnotatedCopy(SavedImagePath);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Gorsel kaydedilemedi.";
                MessageBox.Show(
                    this,
                    "Gorsel kaydedilemedi: " + ex.Message,
                    "Gorsel Isaretle",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private void SliderZoom_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged during initialization, before the transform
            // exists.
            if (annotationScaleTransform is null || _updatingZoomSlider)
            {
                return;
            }

            SetZoom(e.NewValue);
        }

        private void BtnFitZoom_Click(object sender, RoutedEventArgs e)
        {
            SetZoom(_fitZoom);
        }

        private void BtnActualZoom_Click(object sender, RoutedEventArgs e)
        {
            SetZoom(1d);
        }

        private void AnnotationScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel event is left to the scroll viewer for normal scrolling.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
            {
                return;
            }

            // Each notch moves the zoom by a fixed 0.1 whatever the size of Delta, e.g. 0.5
            // becomes 0.6; SetZoom clamps the result, and marking the event handled stops the
            // viewer from also scrolling.
            var nextZoom = sliderZoom.Value + (e.Delta > 0 ? 0.1 : -0.1);
            SetZoom(nextZoom);
            e.Handled = true;
        }

        private void ConfigurePen()
        {
            // The pen-size slider may not exist yet during initialization, so 5 is used as the
            // width.
            var thickness = sliderPenSize?.Value ?? 5;
            // New attributes affect only strokes drawn after this point; existing strokes keep the
            // attributes they were drawn with.
            inkCanvas.DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = Colors.Red,
                Width = thickness,
                Height = thickness,
                FitToCurve = true,
                IgnorePressure = true
            };
        }

        private void SetZoom(double zoom)
        {
            // All zoom changes pass through here, so the slider's range is the only zoom range.
            var clampedZoom = Math.Clamp(
                zoom,
                sliderZoom.Minimum,
                sliderZoom.Maximum);

            annotationScaleTransform.ScaleX = clampedZoom;
            annotationScaleTransform.ScaleY = clampedZoom;

            _updatingZoomSlider = true;
            sliderZoom.Value = clampedZoom;
            _updatingZoomSlider = false;

            // P0 shows the factor as a whole percentage, so 0.5 shows as 50 percent.
            txtStatus.Text = $"Kirmizi kalem aktif. Zoom: {clampedZoom:P0}";
        }

        private void SaveAnnotatedCopy(string outputPath)
        {
            if (_sourceBitmap is null || _imagePixelWidth <= 0 || _imagePixelHeight <= 0)
            {
                throw new InvalidOperationException("Gorsel henuz yuklenmedi.");
            }

            var drawingVisual = new DrawingVisual();

            using (var context = drawingVisual.RenderOpen())
            {
                // The image is drawn at pixel size first and the strokes after it, so ink sits on
                // top and the zoom is ignored.
                context.DrawImage(_sourceBitmap, new Rect(0, 0, _imagePixelWidth, _imagePixelHeight));

                foreach (var stroke in inkCanvas.Strokes)
                {
                    stroke.Draw(context);
                }
            }

            // At 96 DPI one device-independent unit equals one pixel, so the output keeps the
            // source's pixel size.
            var renderBitmap = new RenderTargetBitmap(
                _imagePixelWidth,
                _imagePixelHeight,
                96,
                96,
                PixelFormats.Pbgra32);

            renderBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // File.Create replaces any existing file; the stream is closed when the method
            // returns.
            using var stream = File.Create(outputPath);
            encoder.Save(stream);
        }

        private static BitmapImage LoadBitmap(string filePath)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file isn't held open, and Freeze
            // makes the bitmap immutable; a relative path makes the Uri constructor throw, which
            // the Loaded handler catches.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(filePath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private static double CalculateFitZoom(
            double width,
            double height,
            double maxWidth,
            double maxHeight)
        {
            var zoom = Math.Min(maxWidth / width, maxHeight / height);
            if (zoom > 1)
            {
                zoom = 1;
            }

            // The lower bound keeps very large images from shrinking below 0.1; SetZoom still
            // applies the slider's own range afterwards.
            return Math.Clamp(zoom, 0.1d, 4.0d);
        }
    }
}
