// Plays the host program's part: plugs a stand-in BioEntry Plus in at 127.0.0.1 (stubs/SupremaServer),
// creates a SupremaServer and the connector in direct mode, subscribes to its events, calls its jobs
// and prints each result.
using System;
using System.Data;
using System.Linq;
using System.Threading;
using DeviceConnections;
using SupremaServer;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // Plugs a new, empty reader in at the address given to the connector below, replacing
            // any reader already there. The reader is kept so the program can act as the person at
            // it later.
            BSSDK.Reader reader = BSSDK.PlugIn("127.0.0.1");
            SupremaServer.SupremaServer supremaServer = new SupremaServer.SupremaServer();
            // The 24 arguments follow the order of DeviceConnection's constructor: 540012 lines up
            // with serialNumber, 1471 with port, 500 with intervalRealTime and the final true with
            // realTimeMovs.
            SupremaBioEntryConnector.SupremaBioEntryConnector connector = new SupremaBioEntryConnector.SupremaBioEntryConnector(
                "1", "Entrance", "Hall", 540012, "127.0.0.1", 1471, 500, 0, supremaServer, true, true, false,
                false, false, false, 0, false, 0, 0, 0, false, false, 0, true);

            // The handlers are attached before ConnectEthernet, because an event raised while
            // nothing is subscribed reaches no one.
            connector.OnConnectedDevice += (sender, idDevice) => Console.WriteLine("Connected device " + idDevice);
            connector.OnDisconnectedDevice += (sender, idDevice) => Console.WriteLine("Disconnected device " + idDevice);
            connector.OnErrorConnectingDevice += (sender, e) => Console.WriteLine("Error on device " + e.IdDevice + ": " + e.ErrorMessage);
            connector.OnUserVerify += (sender, e) => Console.WriteLine("Real-time record: user {0}, event {1}, at {2}, T&A key {3}",
                e.EnrollNumber, e.EventType, e.VerifyDate, e.TAKey);

            Console.WriteLine("ConnectEthernet: " + connector.ConnectEthernet());
            Console.WriteLine("SetDeviceTime: " + connector.SetDeviceTime(0));

            // Builds two templates of TEMPLATE_SIZE bytes, 768 in all, filled 0, 1, 2 and so on,
            // with the byte cast wrapping after 255. Two templates make one finger, which matches
            // numberOfFingers 1.
            byte[] templates = Enumerable.Range(0, 2 * BSSDK.TEMPLATE_SIZE).Select(i => (byte)i).ToArray();
            Console.WriteLine("SetCompleteUserInfo: " + connector.SetCompleteUserInfo(1001, "Ann", 1234, true,
                (int)DeviceConnection.DevicesUserType.User, 3000123, 1, templates, 1, 1, new byte[0]));

            foreach (DataRow user in connector.GetAllUserInfo().Rows)
            {
                // The cast of Fingers to DataTable throws InvalidCastException if a row holds
                // DBNull there instead of a table.
                Console.WriteLine("User {0}: card {1}, privilege {2}, fingers {3}", user["EnrollNumber"], user["RFIDCardNumber"],
                    user["Privilege"], ((DataTable)user["Fingers"]).Rows.Count);
            }

            // Acts as user 1001 at the reader, which adds one record to its log and one to its
            // cache. The pause gives any real-time record time to reach the OnUserVerify handler.
            reader.Punch(1001, 0, 1);
            Thread.Sleep(1500);

            foreach (DataRow record in connector.GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows)
            {
                Console.WriteLine("Record: user {0} at {1}, T&A key {2}", record["EnrollNumber"], record["DateTime"], record["TAKey"]);
            }

            Console.WriteLine("Disconnect: " + connector.Disconnect());
        }
    }
}
