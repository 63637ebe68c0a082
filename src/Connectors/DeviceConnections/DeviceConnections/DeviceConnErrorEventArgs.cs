/*
 * Carries a failed device connection to subscribers of OnErrorConnectingDevice: the device's id,
 * name and address, when the error happened and its text. All of these are set once in the
 * constructor and are read-only afterwards.
 */
using System;

namespace DeviceConnections
{
    public delegate void DeviceConnErrorEventHandler(object sender, DeviceConnErrorEventArgs e);

    /// <summary>
    /// An error of a device connection, with the text of its last error.
    /// </summary>
    public class DeviceConnErrorEventArgs : EventArgs
    {
        public DeviceConnErrorEventArgs(string idDevice, string name, string ip, DateTime errorDate, string errorMessage)
        {
            this.IdDevice = idDevice;
            this.Name = name;
            this.Ip = ip;
            this.ErrorDate = errorDate;
            this.ErrorMessage = errorMessage;
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public string Ip { get; private set; }
        public DateTime ErrorDate { get; private set; }
        public string ErrorMessage { get; private set; }
    }
}
