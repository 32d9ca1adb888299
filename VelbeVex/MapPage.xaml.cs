/*
 * Shows a map in a WebView with one marker for the vehicle and one for the user, both read from
 * static App fields. The constructor loads the map HTML once, centred on the vehicle's position at
 * that moment. It then polls every 500 ms and, when any of the four coordinates has changed, calls
 * the page's callJS function to pan to the vehicle and move both markers. Both buttons simply
 * close the modal page.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MapPage : ContentPage
    {
        public MapPage()
        {
            InitializeComponent();

            // The timer callback captures these locals, which hold the last values sent to the
            // page; because they start at 0, the first tick pushes coordinates unless all four App
            // values are still 0.
            double vculng = 0;
            double vculat = 0;
            double lng = 0;
            double lat = 0;

            GetCurrentMap();
            Device.StartTimer(TimeSpan.FromMilliseconds(500), () =>
            {
                // A closed page (popped, so it has no Parent) stops the timer.
                if (Parent == null) return false;
                if (App.vculng != vculng || App.vculat != vculat || App.userlng != lng || App.userlat != lat)
                {
                    vculat = App.vculat;
                    vculng = App.vculng;
                    lng = App.userlng;
                    lat = App.userlat;
                    // InvariantCulture forces a dot decimal separator: under a comma culture,
                    // 121.5 would become "121,5" and split into two JavaScript arguments. The
                    // order is vehicle longitude, vehicle latitude, user longitude, user latitude,
                    // matching callJS.
                    webView.Eval("javascript:callJS(" + vculng.ToString(CultureInfo.InvariantCulture) + "," + vculat.ToString(CultureInfo.InvariantCulture) + "," + lng.ToString(CultureInfo.InvariantCulture) + "," + lat.ToString(CultureInfo.InvariantCulture) + ")");
                }
                return true;
            });         
        }

        async void OnBackButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async void OnForwardButtonClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        void GetCurrentMap()
        {
            HtmlWebViewSource mapHtmlSource = new HtmlWebViewSource();
            // Both markers start at the map centre, which is the vehicle position, until the first
            // callJS call moves them.
            string map = "<html>\n" +
"<head>\n" +
"<meta charset = \"utf-8\" >\n" +
"<meta http - equiv = \"X-UA-Compatible\" content = \"IE=edge\" >\n" +
"<meta name = \"viewport\" content = \"initial-scale=1.0, user-scalable=no, width=device-width\" >\n" +
"<title> AMap JSAPI Loader</title>\n" +
"    <style>\n" +
"        html, body, #container\n" +
"        {\n" +
"        height: 100%;\n" +
"        width: 100%;\n" +
"        margin: 0;\n" +
"        }\n" +
"    </style>\n" +
"</head>\n" +
"<body>\n" +
"<div id=\"container\" tabindex=\"0\"></div>\n" +
"<script type=\"text/javascript\" src=\"https://webapi.amap.com/maps?v=1.4.15&key=YOUR_AMAP_KEY\"></script>\n" +
"<script  type=\"text/javascript\">\n" +
"var map;\n" +
"    map = new AMap.Map(\"container\", {\n" +
"      resizeEnable: true,\n" +
"      center: ["+ App.vculng.ToString(CultureInfo.InvariantCulture) + ","+App.vculat.ToString(CultureInfo.InvariantCulture)+"],\n" +
"      zoom: 17\n" +
"    });\n" +
"    var markvcu=new AMap.Marker({position:map.getCenter(),icon:'http://203.0.113.10:6868/image/MAPICO.ico'});\n" +
"    var markuser=new AMap.Marker({position:map.getCenter(),icon:'http://203.0.113.10:6868/image/MAN.ico',offset: new AMap.Pixel(0, 0)});\n" +
"    markvcu.setMap(map);\n" +
"    markuser.setMap(map);\n" +
"    function callJS(lng,lat,userlng,userlat){\n" +
"        map.panTo([lng,lat]);\n" +
"        markvcu.setPosition([lng,lat]);\n" +
"        markuser.setPosition([userlng,userlat]);\n" +
"    }\n" +
"</script>\n" +
"</body>\n" +
"</html>";
            mapHtmlSource.Html = map;
            webView.Source = mapHtmlSource;
        }
    }
}
