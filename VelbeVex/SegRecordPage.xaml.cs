/*
 * Shows one recorded ride as summary labels, a speed-over-time chart drawn with SkiaSharp, and an
 * animated track on a web map. The constructor sets the chart scales from the RecordData and fills
 * the labels. It passes each record's coordinates through wgs84togcj02, which writes its result
 * into the tlng/tlat fields that the caller reads straight after, and builds a JavaScript array
 * literal from them. GetCurrentMap embeds that text in an HTML page. speedView_PaintSurface draws
 * a fixed grid and a curve of the speeds, smoothed by CreateSpline, which gets Bezier control
 * points from GetCubicBezierCoefficients.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using SkiaSharp.Views.Forms;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SegRecordPage : ContentPage
    {
        /// <summary>
        /// Ride passed to the constructor; the painter reads its Records on every repaint.
        /// </summary>
        RecordData records;
        /// <summary>
        /// Comma-separated "[lng,lat]" pairs, built in the constructor and inserted inside brackets
        /// as the lineArr array in the map page.
        /// </summary>
        string tracks;
        /// <summary>
        /// First transformed point, in the same "[lng,lat]" form, used as the marker's starting
        /// position.
        /// </summary>
        string centerpos;

        private const double PI = 3.1415926535897932384626;
        private const double a = 6378245.0;
        private const double ee = 0.00669342162296594323;

        /// <summary>
        /// Output of wgs84togcj02; each call overwrites it, so it must be read before the next
        /// call.
        /// </summary>
        public double tlng;
        public double tlat;
        public double clng;
        public double clat;
        public double cplng;
        public double cplat;

        /// <summary>
        /// Points outside this fixed longitude/latitude box are passed through wgs84togcj02
        /// unchanged.
        /// </summary>
        public bool outofchina(double lng, double lat)
        {
            return lng < 72.004 || lng > 137.8347 || lat < 0.8293 || lat > 55.8271;
        }

        /// <summary>
        /// Latitude offset term: a polynomial plus sine sums of the offsets from (105, 35).
        /// wgs84togcj02 later scales the result into degrees.
        /// </summary>
        public double translat(double lng, double lat)
        {
            return -100 + 2 * lng + 3 * lat + 0.2 * lat * lat + 0.1 * lng * lat + 0.2 * Math.Sqrt(Math.Abs(lng)) + (20 * Math.Sin(6 * lng * PI) + 20 * Math.Sin(2 * lng * PI)) * 2 / 3
                    + (20 * Math.Sin(lat * PI) + 40 * Math.Sin(lat / 3 * PI)) * 2 / 3
                    + (160 * Math.Sin(lat / 12 * PI) + 320 * Math.Sin(lat * PI / 30)) * 2 / 3;
        }

        /// <summary>
        /// Longitude counterpart of translat, using the same offsets and a different set of
        /// coefficients.
        /// </summary>
        public double translng(double lng, double lat)
        {
            return 300 + lng + 2 * lat + 0.1 * lng * lng + 0.1 * lng * lat + 0.1 * Math.Sqrt(Math.Abs(lng)) + (20 * Math.Sin(6 * lng * PI) + 20 * Math.Sin(2 * lng * PI)) * 2 / 3
                    + (20 * Math.Sin(lng * PI) + 40 * Math.Sin(lng / 3 * PI)) * 2 / 3
                    + (150 * Math.Sin(lng / 12 * PI) + 300 * Math.Sin(lng / 30 * PI)) * 2 / 3;
        }

        public void wgs84togcj02(double lng, double lat)
        {
            if (outofchina(lng, lat))
            {
                tlng = lng;
                tlat = lat;
                return;
            }

            // Both terms take coordinates shifted by (-105, -35), so the polynomial parts are
            // evaluated around that origin.
            double dLat = translat(lng - 105.0, lat - 35.0);
            double dLng = translng(lng - 105.0, lat - 35.0);
            double radLat = lat / 180.0 * PI;
            double magic = Math.Sin(radLat);
            magic = 1 - ee * magic * magic;
            double sqrtMagic = Math.Sqrt(magic);
            // Divides by the meridional radius of curvature, a(1-ee)/(1-ee·sin²lat)^1.5, times
            // PI/180, which turns the offset into degrees of latitude.
            dLat = (dLat * 180.0) / ((a * (1 - ee)) / (magic * sqrtMagic) * PI);
            // Divides by the radius of the parallel, a/sqrt(1-ee·sin²lat)·cos(lat), times PI/180,
            // giving degrees of longitude.
            dLng = (dLng * 180.0) / (a / sqrtMagic * Math.Cos(radLat) * PI);
            tlat = lat + dLat;
            tlng = lng + dLng;
        }

        /// <summary>
        /// Paints for the speed chart. Gray marks the grid and axis text, red the speed curve and
        /// its scale, light blue the average line.
        /// </summary>
        SKPaint grayTextPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColors.Gray,
            StrokeWidth = 1,
            TextSize = 8,
            IsAntialias = true,
        };

        SKPaint blueTextPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColors.LightBlue,
            StrokeWidth = 1,
            TextSize = 8,
            IsAntialias = true,
        };

        SKPaint grayFillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColors.Gray,
        };

        SKPaint gray2FillPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            StrokeWidth = 0.5f,
            Color = SKColors.Gray,
        };

        SKPaint redDrawPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.5f,
            Color = SKColors.Red,
        };

        SKPaint redTextPaint = new SKPaint
        {
            Style = SKPaintStyle.Fill,
            Color = SKColors.Red,
            StrokeWidth = 1,
            TextSize = 8,
            IsAntialias = true,
        };

        SKPaint blueDrawPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.5f,
            Color = SKColors.LightBlue,
        };
        /// <summary>
        /// Chart scale defaults; the constructor overwrites both from the ride.
        /// </summary>
        float maxspeed = 100;
        int maxtime = 1800;

        public SegRecordPage(RecordData trip)
        {
            InitializeComponent();
            records = trip;
            maxtime = records.TotalTimes;
            // The 10% headroom keeps the peak speed below the top grid line. The 1.0 floor keeps
            // later divisions by maxspeed away from zero.
            maxspeed = records.DriveMaxSpeed * 1.1f;
            if (maxspeed < 1.0f)
                maxspeed = 1.0f;
            // A floor of 60 seconds keeps the time labels from all truncating to zero.
            if (maxtime < 60) maxtime = 60;

            // Labels, chart refresh and map are set up only for rides with more than two records.
            // The painter has its own guard for shorter ones.
            if(records.Records.Count > 2 ) 
            {
                DrvDate.Text = records.DriveDay + " " + records.DriveTime;
                if (App.CN)
                {
                    // Custom numeric formats copy the surrounding text literally, so 12.34 becomes
                    // the label text with "12.3km".
                    DrvDistance.Text = records.TotalDistance.ToString("骑行里程：0.0km");
                    DrvPower.Text = records.TotalConsumePower.ToString("能耗：0Wh");
                    // Integer division truncates to whole minutes, so 150 seconds shows as 2.
                    DrvTime.Text = string.Format("骑行时间:{0}分钟", records.TotalTimes / 60);
                }
                else
                {
                    DrvDistance.Text = records.TotalDistance.ToString("Drive Mileage:0.0km");
                    DrvPower.Text = records.TotalConsumePower.ToString("Energy Consumption: 0Wh");
                    DrvTime.Text = string.Format("Drive Time:{0}mins", records.TotalTimes / 60);
                }
                speedView.InvalidateSurface();
                wgs84togcj02(records.Records[0].Lng, records.Records[0].Lat);
                // Invariant culture forces '.' as the decimal separator, which keeps the
                // JavaScript literal valid under locales that use ','.
                tracks = "[" + tlng.ToString(CultureInfo.InvariantCulture) + "," + tlat.ToString(CultureInfo.InvariantCulture) + "]";
                centerpos = tracks;
                for (int i = 1; i < records.Records.Count; i++)
                {
                    wgs84togcj02(records.Records[i].Lng, records.Records[i].Lat);
                    tracks += (",[" + tlng.ToString(CultureInfo.InvariantCulture) + "," + tlat.ToString(CultureInfo.InvariantCulture) + "]");
                }
                // Must run after tracks and centerpos are built, because the HTML is assembled
                // from their current text.
                GetCurrentMap();

            }

        }
        /// <summary>
        /// Both buttons close this page by popping the modal navigation stack.
        /// </summary>
        async void OnBackButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async void OnForwardButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        private void GetCurrentMap()
        {
            var htmlSource = new HtmlWebViewSource();
            // The page draws the full track as a polyline and fits the view to it. Its buttons
            // move a marker along lineArr at speed 200, and the moving handler repaints the passed
            // part as a second polyline.
            htmlSource.Html = @"<html>
<head>
<meta charset = ""utf-8"" >
<meta http - equiv = ""X-UA-Compatible"" content = ""IE=edge"" >
<meta name = ""viewport"" content = ""initial-scale=1.0, user-scalable=no, width=device-width"" >
<title>轨迹回放</title>
    <link rel=""stylesheet"" href=""https://a.amap.com/jsapi_demos/static/demo-center/css/demo-center.css""/>
    <style>
        html, body, #container {
            height: 100%;
            width: 100%;
        }

        .input-card .btn{
            margin-right: 1.2rem;
            width: 9rem;
        }

        .input-card .btn:last-child{
            margin-right: 0;
        }
    </style>
</head>
<body>
<div id=""container""></div>
<div class=""input-card"">
    <h4>轨迹回放控制</h4>
    <div class=""input-item"">
        <input type=""button"" class=""btn"" value=""开始动画"" id=""start"" onclick=""startAnimation()""/>
        <input type=""button"" class=""btn"" value=""暂停动画"" id=""pause"" onclick=""pauseAnimation()""/>
    </div>
    <div class=""input-item"">
        <input type=""button"" class=""btn"" value=""继续动画"" id=""resume"" onclick=""resumeAnimation()""/>
        <input type=""button"" class=""btn"" value=""停止动画"" id=""stop"" onclick=""stopAnimation()""/>
    </div>
</div>
<script type=""text/javascript"" src=""https://webapi.amap.com/maps?v=1.4.15&key='YOUR_AMAP_KEY'""></script>
<script>
 var marker, lineArr = [" + tracks + @"];
 var map = new AMap.Map(""container"", {
        resizeEnable: true,
        center: [116.397428, 39.90923],
        zoom: 17
    });
marker = new AMap.Marker({
        map: map,
        position: " + centerpos + @",
        icon: ""https://webapi.amap.com/images/car.png"",
        offset: new AMap.Pixel(-26, -13),
        autoRotation: true,
        angle:-90,
    });
var polyline = new AMap.Polyline({
        map: map,
        path: lineArr,
        showDir:true,
        strokeColor: ""#28F"", 
        strokeWeight: 6,
    });
var passedPolyline = new AMap.Polyline({
        map: map,
        strokeColor: ""#AF5"",
        strokeWeight: 6,
    });
marker.on('moving', function (e) {
      
        passedPolyline.setPath(e.passedPath);
    });

    map.setFitView();

    function startAnimation () {
        marker.moveAlong(lineArr, 200);
    }

    function pauseAnimation () {
        marker.pauseMove();
    }

    function resumeAnimation () {
        marker.resumeMove();
    }

    function stopAnimation () {
        marker.stopMove();
    }
</script>
</body>
</html>";
            webView.Source = htmlSource;
        }

        /// <summary>
        /// Finds the two inner control points of each cubic Bezier segment through the knots V.
        /// Interior joins keep first and second derivatives continuous, and both ends have zero
        /// second derivative. The unknowns A0,B0,A1,B1,... form one banded system, reduced two rows
        /// at a time. Example: V={0,1,2} gives A={1/3,4/3}, B={2/3,5/3}. Needs at least three
        /// values; CreateSpline handles fewer before calling.
        /// </summary>
        private static void GetCubicBezierCoefficients(double[] V, out double[] A, out double[] B)
        {
            // n segments give 2n unknowns, stored as rows of M holding two coefficients and a
            // right-hand side.
            int n = V.Length - 1;
            int n2 = n << 1;

            int i = 0, j = 0;
            double l1, o1, o2, f1, f0, v1, l2, m1, m0, m2, l;
            var M = new double[n2, 3];
            A = new double[n];
            B = new double[n];

            // First row is the start condition 2·A0 - B0 = V0.
            l1 = 2;
            o1 = -1;
            o2 = V[j++];
            f1 = 1;
            f0 = 1;
            // Continuity row B_i + A_{i+1} = 2·V_{i+1}. The l2/m1/m0/m2 row is the
            // second-derivative match A_i - 2B_i + 2A_{i+1} - B_{i+1} = 0.
            v1 = 2 * V[j++];
            l2 = -2;
            m1 = 2;
            m0 = -1;
            m2 = 0;

            while (true)
            {
                // Normalises the A row, then removes A_i from the second-derivative row, leaving
                // it in B_i, A_{i+1} and B_{i+1}.
                l = 1 / l1; o1 *= l; o2 *= l; l2 -= o1; m2 -= o2;
                if (l2 != 0)
                {
                    m1 -= l2 * f0;
                    m2 -= l2 * v1;
                }
                // Saves the reduced rows for back substitution: the even row links A_i to B_i, the
                // odd row links B_i to A_{i+1}.
                M[i, 0] = o1; M[i, 1] = 0; M[i, 2] = o2; i++;
                M[i, 0] = f1; M[i, 1] = f0; M[i, 2] = v1; i++;
                // Stops before the last segment, whose rows use the end condition instead.
                if (i >= n2 - 2)
                    break;

                l1 = m1; o1 = m0; o2 = m2;
                f1 = 1; f0 = 1; v1 = 2 * V[j++];
                l2 = -2; m1 = 2; m0 = -1; m2 = 0;
            }

            // End condition -A_{n-1} + 2·B_{n-1} = V_n. Adding the normalised A row removes A, so
            // v1/f1 is B_{n-1} directly.
            l1 = m1; o1 = m0; o2 = m2;
            f1 = 2; f0 = 0; v1 = V[j++];
            l = 1 / l1; o1 *= l; o2 *= l;
            f1 += o1; v1 += o2;
            v1 /= f1; f1 = 1;
            M[i, 0] = o1; M[i, 1] = 0; M[i, 2] = o2; i++;
            M[i, 0] = f1; M[i, 1] = f0; M[i, 2] = v1; i++;

            // Back substitution from the last row up. j-- turns the n+1 knots read into n, so each
            // pass fills B[j], then A[j].
            for (j--; i > 0;)
            {
                i--;
                // The final row is already solved (f0 is 0), so only earlier odd rows subtract
                // their next unknown.
                if (i < (n2 - 1))
                {
                    if ((l = M[i, 1]) != 0)
                    {
                        M[i, 1] = 0;
                        M[i, 2] -= l * M[i + 1, 2];
                    }
                }
                B[--j] = M[i, 2];

                i--;
                if ((l = M[i, 0]) != 0)
                {
                    M[i, 0] = 0;
                    M[i, 2] -= l * M[i + 1, 2];
                }
                A[j] = M[i, 2];
            }
        }


        /// <summary>
        /// Builds a smooth path through Points, starting a new path or joining an existing one with
        /// a straight line. Throws on an empty array. One point gives only the move, and two points
        /// a straight line.
        /// </summary>
        public static SKPath CreateSpline(SKPath AppendTo, params SKPoint[] Points)
        {
            int n = Points.Length;
            if (n == 0)
                throw new ArgumentException("No points provided.", nameof(Points));

            if (AppendTo == null)
            {
                AppendTo = new SKPath();
                AppendTo.MoveTo(Points[0]);
            }
            else
                AppendTo.LineTo(Points[0]);

            if (n == 1)             
                return AppendTo;
            else if (n == 2) 
            { 
                AppendTo.LineTo(Points[1]); 
                return AppendTo; 
            }

            double[] X = new double[n];

            for (int i = 0; i < n; i++)
                X[i] = Points[i].X;

            // X and Y are solved separately, and the resulting control points are paired per
            // segment.
            GetCubicBezierCoefficients(X, out double[] X1, out double[] X2);

            double[] Y = new double[n];

            for (int i = 0; i < n; i++)
                Y[i] = Points[i].Y;

            GetCubicBezierCoefficients(Y, out double[] Y1, out double[] Y2);

            // Each segment ends exactly on the next knot, so the curve passes through every point.
            for (int i = 0; i < n - 1; i++)
            {
                AppendTo.CubicTo((float)X1[i], (float)Y1[i], (float)X2[i], (float)Y2[i],
                        Points[i + 1].X, Points[i + 1].Y);
            }

            return AppendTo;
        }

        /// <summary>
        /// Draws in a chart space centred on the canvas. x runs -80 to 100 for time and y runs -45
        /// to 35 for speed, with 0 km/h at y=35.
        /// </summary>
        private void speedView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKImageInfo info = e.Info;
            SKSurface surface = e.Surface;
            SKCanvas canvas = surface.Canvas;
           
            SKTypeface typeface = SKTypeface.FromFamilyName("宋体");
            grayTextPaint.Typeface = typeface;

            canvas.Clear();

            int width = info.Width;
            int height = info.Height;

            canvas.Translate(width / 2, height / 2);
            // Scaling by width/205 makes about 205 units span the full width, leaving room left of
            // x=-80 for the speed labels.
            canvas.Scale(width / 205f);

            int j = 0;
            // Five vertical lines at -80, -35, 10, 55 and 100 mark the quarters of the ride.
            for(int i = -80; i <= 100; i+=45 )
            {
                // maxtime is in seconds, so maxtime·j/240 is j quarters in whole minutes. For 1800
                // s this gives 0, 7, 15, 22 and 30min.
                int txt = maxtime * j / 240;
                if (j == 4)
                {
                    canvas.DrawText(string.Format("{0}min", txt), i - 20, 45, grayTextPaint);
                }
                else if (txt > 0 || j == 0)
                {
                    canvas.DrawText(txt.ToString(), i - 3, 45, grayTextPaint);
                }
                j++;
                if (i == -80)
                {
                    canvas.DrawLine(i, -45, i, 35, gray2FillPaint);
                }
                else
                    canvas.DrawLine(i, -45, i, 35, grayFillPaint);
            }
            j = 5;
            for (int i = -45; i <= 35; i+=16)
            {
                float txt = maxspeed * j / 5.0f;
                if (i == -45)
                {

                    canvas.DrawText(txt.ToString("0.0km/h"), -100, i + 3, redTextPaint);
                }
                else
                    canvas.DrawText(txt.ToString("0.0"), -100, i + 3, redTextPaint);
                j--;
                if (i == 35)
                {
                    canvas.DrawLine(-80, i, 100, i, gray2FillPaint);
                }
                else
                    canvas.DrawLine(-80, i, 100, i, grayFillPaint);
            }

            // Nothing is plotted for fewer than two records, so the constructor can invalidate the
            // view before any data check here.
            if (records.Records.Count < 2)
                return;

            // The last record is left out of both the curve and the average.
            SKPoint[] points = new SKPoint[records.Records.Count - 1];
            double avg = 0;
            j = 0;
            for (int i = 0; i < records.Records.Count - 1; i++)
            {
                // Integer arithmetic spreads the points over 180 units; with 5 records, x is -80,
                // -35, 10 and 55.
                points[i].X = (i * 180 / (records.Records.Count - 1)) - 80;
                // Maps speed 0 to y=35 and maxspeed to y=-45, the top grid line.
                points[i].Y = (-records.Records[i].Speed * 80.0f / maxspeed) + 35;
                avg += records.Records[i].Speed;
            }
            avg /= (records.Records.Count - 1);

            using SKPath spline = CreateSpline(null, points);

            canvas.DrawPath(spline, redDrawPaint);
            // Same speed-to-y mapping as the curve, so the blue line crosses at the mean speed.
            float pavg = (float)(-80 * avg / maxspeed) + 35;
            canvas.DrawLine(-80, pavg, 100, pavg, blueDrawPaint);
            canvas.DrawText(avg.ToString("0.0km/h"), 70, pavg, blueTextPaint);
        }
    }
}
