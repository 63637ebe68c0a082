/*
 * Carries one card read to handlers of an RFIDCardVerifyEventHandler event: the device's id, name
 * and IP plus the card number and its custom ID. The constructor sets every value once, and the
 * properties are read-only afterwards.
 */
using System;

namespace DeviceConnections
{
    public delegate void RFIDCardVerifyEventHandler(object sender, RFIDCardVerifyEventArgs e);

    /// <summary>
    /// A card read at the device.
    /// </summary>
    public class RFIDCardVerifyEventArgs : EventArgs
    {
        public RFIDCardVerifyEventArgs(string idDevice, string name, string ip, UInt32 cardNumber, UInt32 cardCustomID)
        {
            this.IdDevice = idDevice;
            this.Name = name;
            this.Ip = ip;
            this.CardNumber = cardNumber;
            this.CardCustomID = cardCustomID;
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public string Ip { get; private set; }
        public UInt32 CardNumber { get; private set; }
        public UInt32 CardCustomID { get; private set; }
    }
}
