/*
 * Queries a device through the adb command-line tool and builds a text report of model,
 * manufacturer, Android release and a raw service-call result.
 */
using System.Diagnostics;
using System.Text;

namespace SelriZa.Device.Services
{
    public class DeviceReportService
    {
        /// <summary>
        /// Runs adb synchronously and returns standard output unparsed. Reading to the end before
        /// WaitForExit keeps a full pipe from stalling the child. No -s serial is passed, so adb
        /// picks its default device.
        /// </summary>
        private string Run(string args)
        {
            var p = new Process();
            p.StartInfo.FileName = "adb";
            p.StartInfo.Arguments = args;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public string GetDeviceReport()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Model: " + Run("shell getprop ro.product.model"));
            sb.AppendLine("Manufacturer: " + Run("shell getprop ro.product.manufacturer"));
            sb.AppendLine("Android: " + Run("shell getprop ro.build.version.release"));
            sb.AppendLine("IMEI: " + Run("shell service call iphonesubinfo 1"));

            return sb.ToString();
        }
    }
}
