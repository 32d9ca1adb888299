/*
 * Plain data holders with public fields and no behavior: DeviceMsg describes one device,
 * BindDevice groups a list of them with a count, and VCUSMsg carries two message strings and a
 * flag.
 */
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VelbeVex
{
    public class DeviceMsg
    {
        public bool online;
        public string serialnumber;
        public string deviceid;
        public string clientid0;
        public string clientid1;
        public string clientid2;
        public string ModelName;
        public bool isvcu;
        public string VCUType;
    }
    public class BindDevice
    {
        public List<DeviceMsg> device;
        public string SN6;
        public int count;//bindingcount
    }
    public class VCUSMsg
    {
        public bool oldis;
        public string topmsg;
        public string message;
    }
}
