using System;

namespace DeviceConnections
{
    public delegate void EnrollFingerUSBEventHandler(object sender, EnrollFingerUSBEventArgs e);

    /// <summary>
    /// A finger enrolled at the device: its scans, one template after the other.
    /// </summary>
    public class EnrollFingerUSBEventArgs : EventArgs
    {
        public EnrollFingerUSBEventArgs(string idDevice, string name, DateTime enrollDate, byte[] templates)
        {
            this.IdDevice = idDevice;
            this.Name = name;
            this.EnrollDate = enrollDate;
            this.Templates = templates;
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public DateTime EnrollDate { get; private set; }
        public byte[] Templates { get; private set; }
    }
}
