/*
 * Carries one record made at a device to OnUserVerify subscribers through the delegate declared
 * here. The constructor sets every value once, and the private setters keep them unchanged, so
 * every handler given the same instance sees the same record.
 */
using System;

namespace DeviceConnections
{
    public delegate void DeviceConnVerifyEventHandler(object sender, DeviceConnVerifyEventArgs e);

    /// <summary>
    /// A record made at the device: who, what event, when, and with which T&amp;A key.
    /// </summary>
    public class DeviceConnVerifyEventArgs : EventArgs
    {
        /// <summary>
        /// EnrollNumber is an int, while the user table stores EnrollNumber as UInt32, so an ID
        /// above 2147483647 cannot be carried here. WorkCode arrives as a string.
        /// </summary>
        public DeviceConnVerifyEventArgs(string idDevice, string name, string ip, int enrollNumber, int eventType, DateTime verifyDate,
            int verifyMode, string cardNumber, string workCode, int taKey, int doorNumber)
        {
            this.IdDevice = idDevice;
            this.Name = name;
            this.Ip = ip;
            this.EnrollNumber = enrollNumber;
            this.EventType = eventType;
            this.VerifyDate = verifyDate;
            this.VerifyMode = verifyMode;
            this.CardNumber = cardNumber;
            this.WorkCode = workCode;
            this.TAKey = taKey;
            this.DoorNumber = doorNumber;
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public string Ip { get; private set; }
        public int EnrollNumber { get; private set; }
        public int EventType { get; private set; }
        public DateTime VerifyDate { get; private set; }
        public int VerifyMode { get; private set; }
        public string CardNumber { get; private set; }
        public string WorkCode { get; private set; }
        public int TAKey { get; private set; }
        public int DoorNumber { get; private set; }
    }
}
