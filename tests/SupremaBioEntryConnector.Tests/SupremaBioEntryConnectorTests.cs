using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using AccessUtils;
using DeviceConnections;
using SupremaServer;
using Xunit;
using Connector = SupremaBioEntryConnector.SupremaBioEntryConnector;

// Every reader here answers at 127.0.0.1, in the one memory of the stand-in SDK: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SupremaBioEntryConnector.Tests
{
    public class SupremaBioEntryConnectorTests : IDisposable
    {
        private const string READER_IP = "127.0.0.1";
        /// <summary>
        /// Given to the connector as the device serial. After ConnectEthernet the test expects it
        /// as the reader's DeviceID, and SetGroupTZ is expected to put it in readerID[0].
        /// </summary>
        private const UInt32 SERIAL_NUMBER = 540012;

        private readonly BSSDK.Reader _reader = BSSDK.PlugIn(READER_IP);
        /// <summary>
        /// Every error the connector raises during a test, so the test can assert an exact count.
        /// </summary>
        private readonly List<DeviceConnErrorEventArgs> _errors = new List<DeviceConnErrorEventArgs>();
        /// <summary>
        /// Kept only so Dispose can disconnect it; a test that disconnects the connector itself
        /// sets this to null.
        /// </summary>
        private Connector _connector;

        /// <summary>
        /// "7" is the device id that the connected and disconnected events are expected to report.
        /// The handler is subscribed before any call, so a failing ConnectEthernet is recorded too.
        /// </summary>
        private Connector Create(int supremaMode = 0, bool realTimeMovs = false, string ip = READER_IP)
        {
            this._connector = new Connector("7", "Entrance", "Hall", SERIAL_NUMBER, ip, 1471, 50, supremaMode,
                new SupremaServer.SupremaServer(), true, true, false, false, false, false, 0, false, 0, 0, 0, false, false, 0, realTimeMovs);
            this._connector.OnErrorConnectingDevice += (sender, e) => this._errors.Add(e);
            return this._connector;
        }

        /// <summary>
        /// Asserts the connection first, so a later failure points at the call under test rather
        /// than at connecting.
        /// </summary>
        private Connector Connected(int supremaMode = 0, bool realTimeMovs = false)
        {
            Connector connector = this.Create(supremaMode, realTimeMovs);
            Assert.True(connector.ConnectEthernet());
            return connector;
        }

        public void Dispose()
        {
            if (this._connector != null)
                this._connector.Disconnect();
        }

        /// <summary>
        /// One template of TEMPLATE_SIZE bytes, all equal to value, so a test can tell templates
        /// apart by content: Scan(12) is all 12s.
        /// </summary>
        private static byte[] Scan(byte value)
        {
            return Enumerable.Repeat(value, BSSDK.TEMPLATE_SIZE).ToArray();
        }

        /// <summary>
        /// One finger made of two scans, id and id + 1. Card number 9000 + id, so id 12 gives 9012.
        /// Password 4321, card custom ID 3 and group 5 are the values the later assertions check.
        /// </summary>
        private static bool SendUser(Connector connector, int id, DeviceConnection.DevicesUserType privilege, bool enabled = true)
        {
            byte[] templates = Scan((byte)id).Concat(Scan((byte)(id + 1))).ToArray();
            return connector.SetCompleteUserInfo(id, "Ann", 4321, enabled, (int)privilege, (UInt32)(9000 + id), 1, templates, 3, 5, new byte[0]);
        }

        /// <summary>
        /// Fails unless the table has exactly one row, then returns that row.
        /// </summary>
        private static DataRow OneRow(DataTable table)
        {
            return (DataRow)Assert.Single(table.Rows);
        }

        /// <summary>
        /// Polls up to 100 times, 30 ms apart, about 3 s in all. It returns a final check, so a
        /// condition that turns true during the last sleep still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(30);
            return condition();
        }

        [Fact]
        public void ConnectEthernet_SetsTheDeviceIdAndRaisesConnected()
        {
            Connector connector = this.Create();
            string connected = null;
            connector.OnConnectedDevice += (sender, idDevice) => connected = idDevice;

            Assert.True(connector.ConnectEthernet());

            Assert.Equal("7", connected);
            // Direct mode is expected to write the serial number into the reader on connect;
            // compare server mode, where ReadSystemInfo reports ID=0.
            Assert.Equal(SERIAL_NUMBER, this._reader.DeviceID);
        }

        [Fact]
        public void ConnectEthernet_NoReaderAtTheAddress_RaisesTheErrorAndFails()
        {
            Connector connector = this.Create(ip: "127.0.0.2");

            Assert.False(connector.ConnectEthernet());

            // The unreachable address must raise exactly one error, with this message.
            Assert.Equal("Invalid device type or the device does not answer", Assert.Single(this._errors).ErrorMessage);
        }

        [Fact]
        public void Disconnect_ClosesTheConnectionAndLaterCallsFail()
        {
            Connector connector = this.Connected();
            string disconnected = null;
            connector.OnDisconnectedDevice += (sender, idDevice) => disconnected = idDevice;
            Assert.True(connector.CheckConnection());

            Assert.True(connector.Disconnect());

            Assert.Equal("7", disconnected);
            Assert.False(connector.CheckConnection());
            Assert.False(connector.SetDeviceTime(0));
            Assert.Null(connector.GetAllUserInfo());
            // The two calls that fail after disconnecting, SetDeviceTime and GetAllUserInfo, are
            // expected to account for two errors in total.
            Assert.Equal(2, this._errors.Count);
            // Already disconnected, so Dispose must not disconnect again.
            this._connector = null;
        }

        [Fact]
        public void SetDeviceTime_AddsTheGmtHoursOnlyWithinTwelve()
        {
            Connector connector = this.Connected();
            // Reader time minus the current Unix seconds, in hours. Comparing to 2 decimal places
            // absorbs the seconds that pass between setting the time and reading it.
            Func<double> hoursAhead = () => (this._reader.Time - (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds) / 3600;

            Assert.True(connector.SetDeviceTime(3));
            Assert.Equal(3, hoursAhead(), 2);

            // 13 is outside -12..12, so no offset is expected and the reader should hold the
            // current time.
            Assert.True(connector.SetDeviceTime(13));
            Assert.Equal(0, hoursAhead(), 2);
        }

        [Fact]
        public void SetCompleteUserInfo_StoresTheUserOnTheReader()
        {
            Connector connector = this.Connected();

            Assert.True(SendUser(connector, 12, DeviceConnection.DevicesUserType.User));

            BSSDK.BEUserHdr user = this._reader.Users[12];
            Assert.Equal(9012u, user.cardID);
            Assert.Equal(3, user.cardCustomID);
            // The password is stored as its decimal digits, padded with zero bytes, which are
            // trimmed here.
            Assert.Equal("4321", System.Text.Encoding.ASCII.GetString(user.password).TrimEnd('\0'));
            Assert.Equal(0, user.disabled);
            // numberOfFingers was 1, so both scans are kept as the one finger's template bytes.
            Assert.Equal(1, user.numOfFinger);
            // 0xffffff00 plus group 5.
            Assert.Equal(0xffffff05u, user.accessGroupMask);
            Assert.Equal(Scan(12).Concat(Scan(13)), this._reader.Templates[12]);
        }

        [Fact]
        public void GetAllUserInfo_ReadsEveryUserWithPrivilegeCardAndFingers()
        {
            Connector connector = this.Connected();
            Assert.True(SendUser(connector, 20, DeviceConnection.DevicesUserType.Administrator));
            Assert.True(SendUser(connector, 21, DeviceConnection.DevicesUserType.User));

            DataTable users = connector.GetAllUserInfo(true, false, false);

            Assert.Equal(2, users.Rows.Count);
            // Expects the rows in the order the users were sent: 20 first, then 21.
            Assert.Equal((int)DeviceConnection.DevicesUserType.Administrator, users.Rows[0]["Privilege"]);
            Assert.Equal((int)DeviceConnection.DevicesUserType.User, users.Rows[1]["Privilege"]);
            Assert.Equal("9021", users.Rows[1]["RFIDCardNumber"]);
            Assert.Equal("4321", users.Rows[1]["Password"]);
            DataTable fingers = (DataTable)users.Rows[1]["Fingers"];
            // Expects one finger row whose bytes are both scans, 21 then 22, back to back.
            Assert.Equal(Scan(21).Concat(Scan(22)), (byte[])OneRow(fingers)["TemplateBytes"]);
        }

        [Fact]
        public void GetUserInfo_ReadsOneUserAndAnUnknownIdFails()
        {
            Connector connector = this.Connected();
            Assert.True(SendUser(connector, 30, DeviceConnection.DevicesUserType.Administrator, false));

            DataRow user = OneRow(connector.GetUserInfo(30));

            Assert.Equal("9030", user["RFIDCardNumber"]);
            Assert.Equal((int)DeviceConnection.DevicesUserType.Administrator, user["Privilege"]);
            // SendUser was called with enabled false, so the row must read back as disabled.
            Assert.Equal(false, user["Enabled"]);
            // An unknown id yields null and raises one error.
            Assert.Null(connector.GetUserInfo(31));
            Assert.Single(this._errors);
        }

        [Fact]
        public void DeleteEnrollData_RemovesTheUserAndAnUnknownIdCountsAsDeleted()
        {
            Connector connector = this.Connected();
            Assert.True(SendUser(connector, 40, DeviceConnection.DevicesUserType.User));

            Assert.True(connector.DeleteEnrollData(40, 0));
            // Deleting an id that was never stored still returns true.
            Assert.True(connector.DeleteEnrollData(41, 0));

            Assert.Empty(this._reader.Users);
        }

        [Fact]
        public void Records_AreDownloadedAndCleared()
        {
            Connector connector = this.Connected();
            Assert.True(SendUser(connector, 50, DeviceConnection.DevicesUserType.User));
            // Punch takes the user, an event type and a TA key, matching EventType and TAKey in
            // the real-time test below.
            this._reader.Punch(50, 0, 2);
            // Punches by user 0 are expected to be dropped from the log download.
            this._reader.Punch(0, 0, 0);

            DataTable records = connector.GetGeneralLogData(false, DateTime.Now, DateTime.Now);

            DataRow record = OneRow(records);
            Assert.Equal("50", record["EnrollNumber"]);
            Assert.Equal(2, record["TAKey"]);
            // Expects the event time as seconds since 1970, with no daylight shift applied.
            Assert.Equal(new DateTime(1970, 1, 1).AddSeconds(this._reader.Log[0].eventTime), record["DateTime"]);
            // GetNewRecords is expected to return the same single record.
            OneRow(connector.GetNewRecords());

            Assert.True(connector.ClearLog(false, DateTime.Now, DateTime.Now));
            Assert.Empty(this._reader.Log);

            this._reader.Punch(50, 0, 2);
            // ClearAllData must empty the log and the users together.
            Assert.True(connector.ClearAllData());
            Assert.Empty(this._reader.Log);
            Assert.Empty(this._reader.Users);
        }

        [Fact]
        public void GetGeneralLogData_ReadsOnPastOneBlockOfRecords()
        {
            Connector connector = this.Connected();
            // 8192 + 10 = 8202 punches, enough to reach records past a first block of 8192.
            for (UInt32 i = 1; i <= 8192 + 10; i++)
                this._reader.Punch(i, 0, 0);

            DataTable records = connector.GetGeneralLogData(false, DateTime.Now, DateTime.Now);

            Assert.Equal(8202, records.Rows.Count);
            // The last row must be user 8202, so the records past the first block are read and
            // kept in order.
            Assert.Equal("8202", records.Rows[8201]["EnrollNumber"]);
        }

        [Fact]
        public void RealTimeReads_RaiseEachNewPunchOnce()
        {
            // Punched before connecting; the test expects it not to be raised as a new punch.
            this._reader.Punch(60, 0, 0);
            Connector connector = this.Create(realTimeMovs: true);
            List<DeviceConnVerifyEventArgs> verified = new List<DeviceConnVerifyEventArgs>();
            // Locked because the event may be raised on another thread while the test reads the
            // list.
            connector.OnUserVerify += (sender, e) => { lock (verified) verified.Add(e); };
            Assert.True(connector.ConnectEthernet());

            this._reader.Punch(0, 0, 0);
            this._reader.Punch(61, 23, 0);
            // Only this punch, user 62 with event type 1 and TA key 3, is expected to be raised:
            // user 0 is dropped, and the punch with event type 23 is expected not to be raised.
            this._reader.Punch(62, 1, 3);

            Assert.True(WaitFor(() => verified.Count > 0));
            // Leaves time for a duplicate or late event to arrive before Single checks that there
            // was exactly one.
            Thread.Sleep(200);
            DeviceConnVerifyEventArgs punch = Assert.Single(verified);
            Assert.Equal(62, punch.EnrollNumber);
            Assert.Equal(1, punch.EventType);
            Assert.Equal(3, punch.TAKey);
        }

        [Fact]
        public void UnlockDoor_OpensTheRelayForTheDelayThenLocksItAgain()
        {
            Connector connector = this.Connected();

            // A 300 ms delay: the door is expected to open at once and relock well within
            // WaitFor's 3 s.
            Assert.True(connector.UnlockDoor("7", 300, 1, false));

            Assert.False(this._reader.DoorLocked);
            Assert.True(WaitFor(() => this._reader.DoorLocked));
        }

        [Fact]
        public void Schedules_AccessGroupsAndUserGroups_AreStoredOnTheReader()
        {
            Connector connector = this.Connected();
            DayScheduleBlockCollection monday = new DayScheduleBlockCollection();
            // 8:30 to 12:00, stored as minutes since midnight, 510 and 720.
            monday.Add(new DayScheduleBlock { StartHour = new DateTime(1, 1, 1, 8, 30, 0), StopHour = new DateTime(1, 1, 1, 12, 0, 0) });
            Hashtable week = new Hashtable { { DayOfWeek.Monday, monday } };
            Assert.True(SendUser(connector, 70, DeviceConnection.DevicesUserType.User));

            // Schedule 3 is also expected to create access group 3 holding schedule 3, as the
            // assertion below checks.
            Assert.True(connector.SetTZInfo(3, week));
            // Group 4 gets schedules 1 and 3; the remaining slots of the 32-slot array stay zero,
            // so only the first two are compared.
            Assert.True(connector.SetGroupTZ(4, new ArrayList { 1, 3 }));
            // Moves user 70 to group 4, so the mask becomes 0xffffff04.
            Assert.True(connector.SetUserGroup(70, "4", 4));

            BSSDK.BSTimeCodeElemEx block = this._reader.Schedules[3].timeCode[(int)DayOfWeek.Monday].codeElement[0];
            Assert.Equal(8 * 60 + 30, block.startTime);
            Assert.Equal(12 * 60, block.endTime);
            Assert.Equal(3, this._reader.AccessGroups[3].scheduleID[0]);
            Assert.Equal(new[] { 1, 3 }, this._reader.AccessGroups[4].scheduleID.Take(2));
            Assert.Equal(SERIAL_NUMBER, this._reader.AccessGroups[4].readerID[0]);
            Assert.Equal(0xffffff04u, this._reader.Users[70].accessGroupMask);
        }

        [Fact]
        public void Schedules_OverTheLimits_Fail()
        {
            Connector connector = this.Connected();
            DayScheduleBlockCollection sixBlocks = new DayScheduleBlockCollection();
            for (int i = 0; i < 6; i++)
                sixBlocks.Add(new DayScheduleBlock { StartHour = new DateTime(1, 1, 1, i, 0, 0), StopHour = new DateTime(1, 1, 1, i, 30, 0) });

            // Six blocks on one day is over the limit of five.
            Assert.False(connector.SetTZInfo(5, new Hashtable { { DayOfWeek.Friday, sixBlocks } }));
            // 33 schedule ids is over the limit of 32.
            Assert.False(connector.SetGroupTZ(6, new ArrayList(Enumerable.Range(1, 33).ToArray())));

            Assert.Empty(this._reader.Schedules);
            Assert.Empty(this._reader.AccessGroups);
            // Neither call may store anything, and each must raise one error.
            Assert.Equal(2, this._errors.Count);
        }

        [Fact]
        public void ReadCard_GivesTheCardHeldToTheReaderAndFailsWithNone()
        {
            Connector connector = this.Connected();
            RFIDCardVerifyEventArgs card = null;
            connector.OnRFIDCardVerify += (sender, e) => card = e;

            // The held card is expected to be reported through OnRFIDCardVerify with its number
            // and custom ID.
            this._reader.HoldCard(555, 2);
            Assert.True(connector.ReadCard());
            this._reader.HoldCard(556, 3);
            // ReadCardWithReturn is expected to give "cardID;customID".
            Assert.Equal("556;3", connector.ReadCardWithReturn());

            Assert.Equal(555u, card.CardNumber);
            Assert.Equal(2u, card.CardCustomID);
            Assert.False(connector.ReadCard());
            // With no card held, ReadCard fails and ReadCardWithReturn gives an empty string;
            // these two calls make the two errors.
            Assert.Equal("", connector.ReadCardWithReturn());
            Assert.Equal(2, this._errors.Count);
        }

        [Fact]
        public void StartEnroll_GivesBothScansAndFailsWithNoFinger()
        {
            Connector connector = this.Connected();
            byte[] enrolled = null;
            connector.OnEnrollFingerUSB += (sender, e) => enrolled = e.Templates;

            this._reader.PlaceFinger(Scan(1));
            this._reader.PlaceFinger(Scan(2));
            // StartEnroll is expected to take both placed scans and raise OnEnrollFingerUSB with
            // them in order.
            Assert.True(connector.StartEnroll(80, 0));

            Assert.Equal(Scan(1).Concat(Scan(2)), enrolled);
            // No finger placed, so the enroll fails.
            Assert.False(connector.StartEnroll(80, 0));
            this._reader.PlaceFinger(Scan(3));
            // One scan only, so the second scan is missing and the result is null.
            Assert.Null(connector.StartEnrollWithReturn(80, 0));
        }

        [Fact]
        public void Restart_AndFirmwareVersion_ReachTheReader()
        {
            Connector connector = this.Connected();
            this._reader.FirmwareVersion = "1.7.2";

            Assert.Equal("1.7.2", connector.FirmwareVersion());
            Assert.True(connector.Restart());

            Assert.Equal(1, this._reader.Restarts);
            // After a restart the connection is expected to be gone.
            Assert.False(connector.CheckConnection());
        }

        [Fact]
        public void UnsupportedCalls_AnswerAsWritten()
        {
            Connector connector = this.Connected();

            Assert.False(connector.ConnectCOM());
            Assert.Equal("", connector.ReadFingerPrint());
            Assert.Equal(-1, connector.GetDeviceStatus(0));
            Assert.True(connector.SwitchRelay("7", 1, true));
            Assert.Equal("", connector.ReadSystemInfo());
            // The test expects three errors across these five calls.
            Assert.Equal(3, this._errors.Count);
        }

        [Fact]
        public void ServerMode_SendsReadsAndDeletesUsers()
        {
            // supremaMode 1 sends each call through SupremaServer instead of straight to the
            // reader.
            Connector connector = this.Connected(supremaMode: 1);

            Assert.True(SendUser(connector, 90, DeviceConnection.DevicesUserType.Administrator));

            DataRow user = OneRow(connector.GetAllUserInfo());
            Assert.Equal((int)DeviceConnection.DevicesUserType.Administrator, user["Privilege"]);
            Assert.Equal("9090", user["RFIDCardNumber"]);
            Assert.Equal(Scan(90).Concat(Scan(91)), (byte[])OneRow(((DataTable)user["Fingers"]))["TemplateBytes"]);
            Assert.Equal((int)DeviceConnection.DevicesUserType.Administrator, OneRow(connector.GetUserInfo(90))["Privilege"]);
            Assert.True(connector.DeleteEnrollData(90, 0));
            Assert.Null(connector.GetUserInfo(90));
        }

        [Fact]
        public void ServerMode_DownloadsAndClearsRecords()
        {
            Connector connector = this.Connected(supremaMode: 1);
            this._reader.Punch(91, 0, 4);

            DataRow record = OneRow(connector.GetGeneralLogData(false, DateTime.Now, DateTime.Now));

            Assert.Equal("91", record["EnrollNumber"]);
            Assert.Equal(4, record["TAKey"]);
            Assert.True(connector.ClearLog(false, DateTime.Now, DateTime.Now));
            Assert.Empty(this._reader.Log);
        }

        [Fact]
        public void ServerMode_KeepsAndGivesBackTheReaderSettings()
        {
            Connector connector = this.Connected(supremaMode: 1);
            this._reader.FirmwareVersion = "1.7.2";

            // The arguments are expected back in ReadConfig in this order: DHCP, UseServer,
            // SyncTime, IP, Gateway, SubnetMask, ServerIP, Port.
            Assert.True(connector.SetConfigurations(false, true, true, "127.0.0.1", "127.0.0.254", "255.0.0.0", "127.0.0.1", "1480"));

            Assert.Equal("DHCP=False;UseServer=True;SyncTime=True;IP=127.0.0.1;Gateway=127.0.0.254;SubnetMask=255.0.0.0;ServerIP=127.0.0.1;Port=1480",
                connector.ReadConfig());
            // ID=0, because nothing in this server-mode test sets the reader's DeviceID.
            Assert.Equal("ID=0;Firmware=1.7.2", connector.ReadSystemInfo());
        }
    }
}
