using VelbeVex.Interfaces;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VelbeVex
{
    /// <summary>
    /// Shared-code contract for the Bluetooth access request; platform projects provide the
    /// implementation.
    /// </summary>
    public interface IPermissionService
    {
        System.Threading.Tasks.Task<bool> RequestBluetoothPermission();
    }
}

namespace VelbeVex.Interfaces
{
    /// <summary>
    /// Lets shared code close the app without referencing platform APIs.
    /// </summary>
    public interface IAppCloser
    {
        void CloseApp();
    }
}
