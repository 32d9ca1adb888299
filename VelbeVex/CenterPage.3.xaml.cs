using Xamarin.Forms;

namespace VelbeVex
{
    public partial class CenterPage : ContentPage
    {
    }
}
