/*
 * Draws a circular gauge with SkiaSharp and lets the user drag a dot along it to set a value. On
 * each paint, a fixed 200-unit drawing space is scaled to the pixel canvas. It draws a dashed
 * 270-degree background arc, a progress arc covering the Progress fraction of it, a filled center
 * circle and two labels. It then places the dot bitmap at the end of the progress arc through a
 * pixel-space matrix. A touch that starts on the dot is turned into an angle and a Progress
 * fraction, and the rounded 0-100 value is reported through static events. Touch handling relies
 * on radius, scale and canvas center, which are only set while painting.
 */
using System;
using System.IO;
using System.Reflection;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using TouchTracking;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valbedor
{
    public partial class CircleProgress : ContentView
    {
        /// <summary>
        /// Half the side of the drawing square, which spans -100..100. It is also the factor that
        /// turns Progress into the 0-100 label value.
        /// </summary>
        private const float rectSize = 100; 
        /// <summary>
        /// Skia measures angles clockwise from the positive x axis because y points down. So 135
        /// degrees is the lower left, and the 270-degree sweep ends at 45 degrees, leaving the gap
        /// at the bottom.
        /// </summary>
        private const float StartAngle = 135;
        private const float SweepAngle = 270;
        private float scale;
        private float radius;
        private double angle;
        private double archLength;
        /// <summary>
        /// Dash pattern in drawing units, 1.4 drawn and 2 skipped, repeating. It is scaled together
        /// with the canvas.
        /// </summary>
        private float[] DashEffect = { 1.4f, 2f };
        /// <summary>
        /// Canvas center in pixels, refreshed on every paint. The touch code uses it because it
        /// works in pixel coordinates, not drawing units.
        /// </summary>
        private float Canvas_CenterX;
        private float Canvas_CenterY;
        private float pt_ProgressX;
        private float pt_ProgressY;
        /// <summary>
        /// Id of the touch that is dragging the dot, or -1 when no drag is active.
        /// </summary>
        private long touchId = -1;
        private SKBitmap bitmap;
        /// <summary>
        /// Translation that places the dot bitmap in pixel space. It is set from the progress angle
        /// on each paint and shifted by finger movement during a drag.
        /// </summary>
        private SKMatrix matrix = SKMatrix.MakeIdentity();
        /// <summary>
        /// Top-left pixel position of the dot for the current Progress. A release snaps the dot
        /// back here.
        /// </summary>
        private SKPoint progressPoint;
        private SKPoint previousPoint;
    
    
        /// <summary>
        /// Each property redraws through its propertyChanged callback. This also covers bindings
        /// and styles, which call SetValue directly without going through the CLR setters below.
        /// The callback fires only when the value actually changes.
        /// </summary>
        public static readonly BindableProperty ProgressFontSizeProperty = BindableProperty.Create(
            propertyName: "ProgressFontSize",
            returnType: typeof(float),
            declaringType: typeof(CircleProgress),
            defaultValue: 48.0f,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty StrokeWidthProperty = BindableProperty.Create(
            propertyName: "StrokeWidth",
            returnType: typeof(float),
            declaringType: typeof(CircleProgress),
            defaultValue: 10.0f,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        /// <summary>
        /// A fraction of the arc: 0 draws no progress, 1 draws the full 270 degrees, and 0.5 ends
        /// straight above the center. Dragging only ever sets values from 0.01 to 0.98.
        /// </summary>
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(
            propertyName: "Progress",
            returnType: typeof(float),
            declaringType: typeof(CircleProgress),
            defaultValue: 0.0f,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        /// <summary>
        /// A value of "." turns off touch input in OnTouchEffectAction. A null or empty value skips
        /// drawing both the progress label and the title.
        /// </summary>
        public static readonly BindableProperty ProgressLabelProperty = BindableProperty.Create(
            propertyName: "ProgressLabel",
            returnType: typeof(string),
            declaringType: typeof(CircleProgress),
            defaultValue: "",
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty TitleLabelProperty = BindableProperty.Create(
            propertyName: "TitleLabel",
            returnType: typeof(string),
            declaringType: typeof(CircleProgress),
            defaultValue: "",
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty ProgressBackgroundColorProperty = BindableProperty.Create(
            propertyName: "ProgressBackgroundColor",
            returnType: typeof(Color),
            declaringType: typeof(CircleProgress),
            defaultValue: Color.Default,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty ProgressColorProperty = BindableProperty.Create(
            propertyName: "ProgressColor",
            returnType: typeof(Color),
            declaringType: typeof(CircleProgress),
            defaultValue: Color.Blue,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty CircleBackgroundColorProperty = BindableProperty.Create(
            propertyName: "CircleBackgroundColor",
            returnType: typeof(Color),
            declaringType: typeof(CircleProgress),
            defaultValue: Color.Blue,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty ProgressLabelColorProperty = BindableProperty.Create(
            propertyName: "ProgressLabelColor",
            returnType: typeof(Color),
            declaringType: typeof(CircleProgress),
            defaultValue: Color.Black,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        public static readonly BindableProperty TitleLabelColorProperty = BindableProperty.Create(
            propertyName: "TitleLabelColor",
            returnType: typeof(Color),
            declaringType: typeof(CircleProgress),
            defaultValue: Color.Black,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: (bindable, oldVal, newVal) => ((CircleProgress)bindable).OnPropertyChanged());

        private void OnPropertyChanged()
        {
            circleProgressView.InvalidateSurface();
        }

        /// <summary>
        /// The setter also invalidates the surface itself. So a change made through this property
        /// requests a redraw even when the value is unchanged and the callback does not fire.
        /// </summary>
        public float StrokeWidth
        {
            set
            {
                SetValue(StrokeWidthProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (float)GetValue(StrokeWidthProperty);
        }

        public float Progress
        {
            set
            {
                SetValue(ProgressProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (float)GetValue(ProgressProperty);
        }

        public float ProgressFontSize
        {
            set
            {
                SetValue(ProgressFontSizeProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (float)GetValue(ProgressFontSizeProperty);
        }

        public string ProgressLabel
        {
            set
            {
                SetValue(ProgressLabelProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (string)GetValue(ProgressLabelProperty);
        }

        public string TitleLabel
        {
            set
            {
                SetValue(TitleLabelProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (string)GetValue(TitleLabelProperty);
        }

        public Color ProgressBackgroundColor
        {
            set
            {
                SetValue(ProgressBackgroundColorProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (Color)GetValue(ProgressBackgroundColorProperty);
        }

        public Color ProgressColor
        {
            set
            {
                SetValue(ProgressColorProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (Color)GetValue(ProgressColorProperty);
        }

        public Color CircleBackgroundColor
        {
            set
            {
                SetValue(CircleBackgroundColorProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (Color)GetValue(CircleBackgroundColorProperty);
        }

        public Color ProgressLabelColor
        {
            set
            {
                SetValue(ProgressLabelColorProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (Color)GetValue(ProgressLabelColorProperty);
        }

        public Color TitleLabelColor
        {
            set
            {
                SetValue(TitleLabelColorProperty, value);
                circleProgressView.InvalidateSurface();
            }
            get => (Color)GetValue(TitleLabelColorProperty);
        }
        
        public CircleProgress()
        {
            InitializeComponent();
            // Load SkiaSharp bitmap image for the volume dot 
            {
                // The dot image is an embedded resource, decoded once. bitmap must be set before
                // the first paint or touch, because both read its size.
                string resourceID = "Valbedor.Media.TouchDot.png";
                Assembly assembly = GetType().GetTypeInfo().Assembly;
                using (Stream stream = assembly.GetManifestResourceStream(resourceID))
                {
                    bitmap = SKBitmap.Decode(stream);
                }
            }
        }
        
        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear();
            var info = e.Info;
            // Width and height in pixels, not device-independent units.
            var w = info.Width;
            var h = info.Height;
            canvas.Save();
            // Moving the origin to the center lets every shape be placed around (0,0).
            canvas.Translate(w / 2, h / 2);
            
            if (Device.Idiom == TargetIdiom.Phone)
            {
                // Uses the largest scale at which a 210 by 420 unit box fits both ways. For
                // example, 1080 by 1920 pixels gives min(5.14, 4.57) = 4.57 pixels per unit.
                scale = Math.Min(w / 210f, h / 420f);
                canvas.Scale(scale);
            }
            else
            {
                // Tablets fit a 160 by 360 box, so the gauge is drawn larger relative to the
                // canvas.
                scale = Math.Min(w / 160f, h / 360f);
                canvas.Scale(scale);
            } 
            
            SKPoint center = new SKPoint(0, 0);
            // After inflating by -10, the arc rectangle spans -90..90, a ring of radius 90 units
            // around the origin.
            SKRect rect = new SKRect(-100, -100, rectSize, rectSize);
            rect.Inflate(-10, -10);
            // The same values as w/2 and h/2, kept in fields for the touch code, which runs
            // outside paint.
            Canvas_CenterX = circleProgressView.CanvasSize.Width / 2;
            Canvas_CenterY = circleProgressView.CanvasSize.Height / 2;
            
            // The order matters. DrawBackgroundArch sets radius, which DrawProgressArch reads, and
            // each later shape paints over the earlier ones.
            DrawBackgroundArch(canvas, rect);
            DrawProgressArch(canvas, rect);
            DrawBackgroundCircle(canvas, center);
            DrawProgressLabel(canvas);

            // Draw touch dot last so it has priority
            canvas.SetMatrix(matrix);
            // SetMatrix replaces the translate-and-scale transform. So the bitmap is drawn at its
            // own pixel size, at the position held in matrix.
            canvas.DrawBitmap(bitmap, new SKPoint(), null);
         }
        
        private void DrawBackgroundArch(SKCanvas canvas, SKRect rect)
        {
            SKPaint paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = ProgressBackgroundColor.ToSKColor(),
                StrokeWidth = StrokeWidth,
                PathEffect = SKPathEffect.CreateDash(DashEffect, 0)
            };
 
            using (SKPath path = new SKPath())
            {
                path.AddArc(rect, StartAngle, SweepAngle);
                canvas.DrawPath(path, paint);
            }
            // With the -90..90 rectangle, radius is 90 and archLength is 2π·90·0.75 ≈ 424.1 units,
            // the length of the 270-degree arc.
            radius = (rect.Right - rect.Left) / 2;
            archLength = 2 * Math.PI * radius * 0.75;
        }

        private void DrawBackgroundCircle(SKCanvas canvas, SKPoint center)
        {
            SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = CircleBackgroundColor.ToSKColor()
            };
            canvas.DrawCircle(center, 75, paint);
        }

        private void DrawProgressArch(SKCanvas canvas, SKRect rect)
        {
            SKPaint paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = ProgressColor.ToSKColor(),
                StrokeWidth = StrokeWidth,
                PathEffect = SKPathEffect.CreateDash(DashEffect, 0)
            };
 
            // For example, Progress 0.5 sweeps 135 degrees and ends at 270 degrees, straight above
            // the center.
            float SweepProgress = SweepAngle * Progress;
            using (SKPath path = new SKPath())
            {
                path.AddArc(rect, StartAngle, SweepProgress);
                canvas.DrawPath(path, paint);
            }
            // End angle in radians, kept in a field so Touch_SetProgressPoint can place the dot
            // there.
            angle = (Math.PI * (StartAngle + SweepProgress)) / 180;
            SKPoint point = new SKPoint();
            // rect.Left + radius is 0, the center in drawing units.
            point.X = rect.Left + radius;
            point.Y = rect.Top + radius;
            SKPaint backgroundCirclePaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = ProgressBackgroundColor.ToSKColor()
            };
            // A 3-unit marker 72 units (radius minus 18) from the center, along the end angle.
            canvas.DrawCircle(point.X + (float)((radius-18) * Math.Cos(angle)), point.Y + (float)((radius-18) * Math.Sin(angle)), 3, backgroundCirclePaint);
            // Runs on every paint, so the dot follows Progress whenever the gauge is redrawn.
            Touch_SetProgressPoint();
        }

        private void DrawProgressLabel(SKCanvas canvas)
        {
            SKPaint progressTextPaint = new SKPaint
            {
                IsAntialias = true,
                Color = ProgressLabelColor.ToSKColor()
            };
            SKPaint titleTextPaint = new SKPaint
            {
                IsAntialias = true,
                Color = TitleLabelColor.ToSKColor()
            };
            SKRect bounds = SKRect.Empty;
            SKRect bounds2 = SKRect.Empty;

            // Draw Progress label text
            {
                string text = ProgressLabel;
                if (String.IsNullOrEmpty(text))
                {
                    return;
                }
                progressTextPaint.MeasureText(text);
                // The bounds used for centering are measured after TextSize is set, so they match
                // the drawn size.
                progressTextPaint.TextSize = ProgressFontSize;
                progressTextPaint.MeasureText(text, ref bounds);
                // DrawText positions the start of the baseline. Offsetting by the midpoint of the
                // bounds centers the text's ink box on the origin.
                float xText = -1f * bounds.MidX;
                float yText = -1f * bounds.MidY;
                canvas.DrawText(text, xText, yText, progressTextPaint);
            }

            // Draw Title label text
            {
                string text2 = TitleLabel;
                titleTextPaint.MeasureText(text2);
                titleTextPaint.TextSize = 12;
                titleTextPaint.MeasureText(text2, ref bounds2);
                float xText2 = -1f * bounds2.MidX;
                // The vertical midpoint lies above the baseline, so it is negative, and ten times
                // its negation places the 12-unit title below the center. For example, a midpoint
                // of -4.5 puts the baseline 45 units down.
                float yText2 = -10f * bounds2.MidY;
                canvas.DrawText(text2, xText2, yText2, titleTextPaint);
            }
        }

        void Touch_SetProgressPoint()
        {
            // 90 is the ring radius in drawing units. Multiplying by scale gives pixels, matching
            // the pixel-space matrix.
            pt_ProgressX = (float)(90 * scale * Math.Cos(angle));
            pt_ProgressY = (float)(90 * scale * Math.Sin(angle));
            // Subtracting half the bitmap size centers the dot image on the ring point.
            progressPoint = new SKPoint(Canvas_CenterX+(pt_ProgressX-bitmap.Width/2), Canvas_CenterY+(pt_ProgressY-bitmap.Height/2));
            matrix.TransX = progressPoint.X;
            matrix.TransY = progressPoint.Y;
            // Also resets the drag reference, so the next Moved delta is measured from the ring
            // position.
            previousPoint = progressPoint;
        }
        
        /// <summary>
        /// Static, so every CircleProgress instance raises the same event. The value string is
        /// passed both as the sender and as the argument.
        /// </summary>
        public static event EventHandler<string>VolumeEvent;
        public static void VolumeChangedEvent(string value)
        {
            VolumeEvent?.Invoke(value, value);
        }
        
        public static event EventHandler<string> VolumeEndEvent;
        public static void VolumeChangedEndEvent(string value)
        {
            VolumeEndEvent?.Invoke(value, value);
        }
        
        public void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            // If volume is disable fo current source, exit function early
            if (ProgressLabel == ".")
            {
                return;
            }
            // Location arrives in view units and is scaled to canvas pixels so it can be compared
            // with matrix and the canvas center. For example, a 360-unit-wide view on a 1080-pixel
            // canvas multiplies x by 3.
            Point pt = args.Location;
            SKPoint point = new SKPoint((float)(circleProgressView.CanvasSize.Width * pt.X / circleProgressView.Width),
                (float)(circleProgressView.CanvasSize.Height * pt.Y / circleProgressView.Height));
 
            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    {
                        // The dot's pixel rectangle is its bitmap bounds moved by matrix. Only a
                        // press inside it starts a drag, but every press causes a repaint.
                        SKRect rect = new SKRect(0, 0, bitmap.Width, bitmap.Height);
                        rect = matrix.MapRect(rect);
                        if (rect.Contains(point))
                        {
                            touchId = args.Id;
                            previousPoint = point;
                        }
                        circleProgressView.InvalidateSurface();
                        break;
                    }

                case TouchActionType.Moved:
                    {
                        if (touchId == args.Id)
                        {
                            // Moves the dot by the finger's delta. The repaint triggered below
                            // then places it back on the ring for the new Progress.
                            matrix.TransX += point.X - previousPoint.X;
                            matrix.TransY += point.Y - previousPoint.Y;

                            // fix -- excessive drag on volume control caused problem.
                            previousPoint = point;
                            // Angle of the finger around the center in degrees, wrapped to 0..360,
                            // then rotated so the arc start is 0. For example, a finger straight
                            // above the center gives -90, which becomes 270, and minus 135 gives
                            // 135.
                            double AngleOfAxis = Math.Atan2(point.Y - Canvas_CenterY, point.X - Canvas_CenterX) * (180 / Math.PI);
                            if (AngleOfAxis < 0) 
                            { 
                                AngleOfAxis += 360; 
                            }
                            AngleOfAxis = AngleOfAxis - StartAngle;
                            if (AngleOfAxis < 0) 
                            { 
                                AngleOfAxis += 360; 
                            } 
                            // len/archLength reduces to AngleOfAxis/270, so 135 degrees gives 0.5.
                            // Points in the bottom gap give values above 1.
                            double len = 2 * Math.PI * radius * (AngleOfAxis / 360);
                            archLength = 2 * Math.PI * radius * 0.75;
                            float progress = Convert.ToSingle(len / archLength);
                            // Values outside 0.01..0.98, including the gap, leave Progress, the
                            // label and the event unchanged. The label is the progress scaled to
                            // 0-100 and rounded, so 0.5 gives "50".
                            if (progress >= 0.01 && progress <= 0.98)
                            {
                                Progress = progress;
                                double value = Math.Round((double)(Progress * rectSize), 0);
                                ProgressLabel = value.ToString();
                                VolumeChangedEvent(value.ToString());
                            }
                            circleProgressView.InvalidateSurface();
                        }
                        break;
                    }
                case TouchActionType.Released:
                case TouchActionType.Cancelled:
                {
                    // Only the touch that started the drag can end it. The dot snaps back to
                    // progressPoint, the ring position for the current Progress.
                    if (touchId == args.Id)
                    {
                        matrix.TransX = progressPoint.X;
                        matrix.TransY = progressPoint.Y;
                        previousPoint = progressPoint;
                        // The same angle-to-fraction mapping as during a move, applied to the
                        // dot's resting point. The result only decides whether the end event
                        // fires, and that event reports the rounded current Progress.
                        double AngleOfAxis = Math.Atan2(progressPoint.Y - Canvas_CenterY, progressPoint.X - Canvas_CenterX) * (180 / Math.PI);
                        if (AngleOfAxis < 0) { AngleOfAxis += 360; }
                        AngleOfAxis = AngleOfAxis - StartAngle;
                        if (AngleOfAxis < 0) { AngleOfAxis += 360; }
                        double len = 2 * Math.PI * radius * (AngleOfAxis / 360);
                        archLength = 2 * Math.PI * radius * 0.75;
                        float progress = Convert.ToSingle(len / archLength);
                        if (progress >= 0.01 && progress <= 0.99)
                        {
                            VolumeChangedEndEvent(Math.Round((double)(Progress * rectSize), 0).ToString());
                        }
                        circleProgressView.InvalidateSurface();
                        touchId = -1;
                    }
                    // Cleared after every release or cancel, whichever touch caused it.
                    touchId = -1;
                    break;
                }
            }
        }
    }
}
