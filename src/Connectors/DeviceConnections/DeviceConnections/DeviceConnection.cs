/*
 * Defines the abstract base of every device connector. The host builds one connector per device,
 * subscribes to its public events, then calls the jobs declared here as abstract methods, which
 * each derived connector must override. The base holds the device's identity and address, the
 * SupremaServer handed in, a connected flag and the last error, which GetStringFromLastError turns
 * into text. Derived code reports back through the protected raise methods, each of which forwards
 * to its event only when a handler is attached. It logs through Trace, stamping each line with the
 * time and the device name.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;

namespace DeviceConnections
{
    /// <summary>
    /// Handler for the connect and disconnect events. It receives only the id string passed by the
    /// raising code, so a subscriber serving several devices tells them apart by that id.
    /// </summary>
    public delegate void DeviceConnectionEventHandler(object sender, string idDevice);

    /// <summary>
    /// Base of every device connector: the host program creates one for each device and calls its jobs.
    /// </summary>
    public abstract class DeviceConnection
    {

        #region Enums

        /// <summary>
        /// Has a single member, so its value is 0, and any field of this type left unassigned, such
        /// as _timeTrackDeviceType, reads as _9000BioEntry.
        /// </summary>
        public enum TimeTrackDevicesType
        {
            _9000BioEntry
        }

        public enum DevicesType
        {
            _SupremaBioEntry
        }

        /// <summary>
        /// Values run from User = 0 to Enroller = 4 in declaration order. Callers pass them as the
        /// int privilege, as in (int)DevicesUserType.User, which is 0, so reordering the members
        /// changes the numbers passed.
        /// </summary>
        public enum DevicesUserType
        {
            User,
            Supervisor,
            Administrator,
            InstallAdmin,
            Enroller
        }

        #endregion

        #region memberVariables

        /// <summary>
        /// Static, so one flag is shared by every connector in the process rather than held per
        /// device. The constructor leaves it untouched.
        /// </summary>
        protected static bool _supremaInitSDK;

        protected string _idDevice;
        protected string _name;
        protected string _ip;
        protected int _port;
        protected UInt32 _serialNumber;
        protected int _supremaMode;
        /// <summary>
        /// Passed in by the host and held by reference, so several connectors can be given the same
        /// SupremaServer instance.
        /// </summary>
        protected SupremaServer.SupremaServer _supremaServer;
        /// <summary>
        /// The constructor does not set it, so it starts false.
        /// </summary>
        protected bool _connected;
        /// <summary>
        /// Holds its zero value, EE_FAILED_TO_CONNECT, until derived code assigns it.
        /// GetStringFromLastError called before any failure therefore still returns the
        /// connect-failure text.
        /// </summary>
        protected LastError _lastError;
        protected string _lastErrorString;
        protected TimeTrackDevicesType _timeTrackDeviceType;
        protected DevicesType _deviceType;

        #endregion

        #region Events

        /// <summary>
        /// These six events can be subscribed to from outside, but only this class can raise them.
        /// Derived connectors go through the protected methods such as ConnectedDevice.
        /// </summary>
        public event DeviceConnectionEventHandler OnConnectedDevice;
        public event DeviceConnectionEventHandler OnDisconnectedDevice;
        public event DeviceConnErrorEventHandler OnErrorConnectingDevice;
        public event DeviceConnVerifyEventHandler OnUserVerify;
        public event RFIDCardVerifyEventHandler OnRFIDCardVerify;
        public event EnrollFingerUSBEventHandler OnEnrollFingerUSB;

        #endregion

        #region Constructor

        /// <summary>
        /// Copies the id, name, serial number, address, port, mode and SupremaServer into fields,
        /// and sets the three public settings below. _connected and _lastError keep their zero
        /// values.
        /// </summary>
        protected DeviceConnection(string idDevice, string name, string location, UInt32 serialNumber, string ip, int port,
            int intervalRealTime, int supremaMode, SupremaServer.SupremaServer supremaServer, Boolean timeDevice, Boolean accessDevice,
            Boolean deleteMovimentsAfterImport,
            Boolean isIntegrated, Boolean needCardConversion, Boolean needSentTwoCards, int numberToAddTwoCards, Boolean useGroups,
            int addHoursInDaylightSavings, int deviceTimeZone, int valueAddInSummerTime,
            Boolean timeAndAccessMovementDefinedInDevice, bool exclusiveTaskDevice, int secondsToIgnoreMovementsFromIntegrationDevice, Boolean realTimeMovs)
        {
            this._idDevice = idDevice;
            this._name = name;
            this._serialNumber = serialNumber;
            this._ip = ip;
            this._port = port;
            this._supremaMode = supremaMode;
            this._supremaServer = supremaServer;
            this.AddHoursInDaylightSavings = addHoursInDaylightSavings;
            this.ValueAddInSummerTime = valueAddInSummerTime;
            this.RealTimeMovs = realTimeMovs;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Has a public setter, as do the two properties below, so the host can change these
        /// settings after construction without building a new connector.
        /// </summary>
        public int AddHoursInDaylightSavings { get; set; }

        public int ValueAddInSummerTime { get; set; }

        public Boolean RealTimeMovs { get; set; }

        #endregion

        #region protected functions

        /// <summary>
        /// Writes through Trace.WriteLine, so the text appears only where a trace listener is
        /// registered. A line reads as DateTime.Now's text in the current culture, a space, the
        /// device name, a colon and then the message, for example "... Entrance: Connected".
        /// </summary>
        protected void LogMessage(string message)
        {
            Trace.WriteLine(DateTime.Now + " " + this._name + ": " + message);
        }

        /// <summary>
        /// Appends the exception's ToString, which gives its type, message and stack trace, after a
        /// space. A null ex concatenates as an empty string, leaving the message followed by a
        /// trailing space.
        /// </summary>
        protected void LogMessage(string message, Exception ex)
        {
            this.LogMessage(message + " " + ex);
        }

        /// <summary>
        /// Maps the stored error to a fixed English sentence. Each of the 17 LastError members has
        /// its own case, so the default branch is reached only by values cast from integers outside
        /// the enum, which print as their number: (LastError)42 gives "42".
        /// </summary>
        protected string GetStringFromLastError()
        {
            switch (this._lastError)
            {
                case LastError.EE_FAILED_TO_CONNECT: return "Failed to connect to the device";
                case LastError.EE_FAILED_TO_DISCONNECT: return "Failed to disconnect from the device";
                case LastError.EE_FAILED_TO_ENABLE_DEVICE: return "Failed to enable the device";
                case LastError.EE_INVALID_DEVICE_TYPE: return "Invalid device type or the device does not answer";
                case LastError.EE_SET_PROPERTY_FAILED: return "The device does not support this operation";
                case LastError.EE_ERROR_DELETE_DATA: return "Error deleting the data of the device";
                case LastError.EE_FAILED_SET_TIME: return "Failed to set the time of the device";
                case LastError.EE_ERROR_SENDING_USER_TO_DEVICE: return "Error sending the user to the device";
                case LastError.EE_ERROR_READ_DATA: return "Error reading data from the device";
                case LastError.EE_ERROR_READ_USERS: return "Error reading the users of the device";
                case LastError.EE_NO_ALLOW_READ_PRODUCT_CODE: return "The device does not allow reading its version";
                case LastError.EE_ERROR_READ_LOG: return "Error reading the records of the device";
                case LastError.EE_HAND_OR_DOOR_FUNCTION_TIME_INVALID: return "Invalid door opening time";
                case LastError.EE_FAILED_TO_SET_TIME_ZONE: return "Failed to set the time zone on the device";
                case LastError.EE_INVALID_PARAM1: return "No card was read";
                case LastError.EE_ERROR_ENROLL: return "Error enrolling the fingerprint";
                case LastError.EE_ERROR_CANCEL_OPERATION: return "Error cancelling the operation";
                default: return this._lastError.ToString();
            }
        }

        /// <summary>
        /// Checking for null first keeps a raise with no subscriber from throwing
        /// NullReferenceException. The sender is passed through as given. The five raise methods
        /// below follow the same pattern.
        /// </summary>
        protected void ConnectedDevice(object sender, string idDevice)
        {
            if (this.OnConnectedDevice != null)
                this.OnConnectedDevice(sender, idDevice);
        }

        protected void DisconnectedDevice(object sender, string idDevice)
        {
            if (this.OnDisconnectedDevice != null)
                this.OnDisconnectedDevice(sender, idDevice);
        }

        protected void ErrorConnectingDevice(object sender, DeviceConnErrorEventArgs e)
        {
            if (this.OnErrorConnectingDevice != null)
                this.OnErrorConnectingDevice(sender, e);
        }

        protected void UserVerify(object sender, DeviceConnVerifyEventArgs e)
        {
            if (this.OnUserVerify != null)
                this.OnUserVerify(sender, e);
        }

        protected void RFIDCardVerify(object sender, RFIDCardVerifyEventArgs e)
        {
            if (this.OnRFIDCardVerify != null)
                this.OnRFIDCardVerify(sender, e);
        }

        protected void EnrollFingerUSB(object sender, EnrollFingerUSBEventArgs e)
        {
            if (this.OnEnrollFingerUSB != null)
                this.OnEnrollFingerUSB(sender, e);
        }

        #endregion

        #region Abstract Functions

        /// <summary>
        /// Every job from here on is abstract, so each derived connector has to supply a body for
        /// all of them, each with its declared result type.
        /// </summary>
        public abstract bool InitSDK();
        public abstract bool ConnectEthernet();
        public abstract bool ConnectCOM();
        public abstract bool Disconnect();
        public abstract bool EnableDevice(bool enable);
        public abstract bool ClearLog(bool byPeriod, DateTime startDate, DateTime endDate);
        public abstract bool ClearAllData();
        public abstract bool SetDeviceTime(int timeZoneGMT);
        /// <summary>
        /// The three SetCompleteUserInfo overloads differ in three ways: whether a scheduleGroup is
        /// passed, whether the card number is a UInt32 or a string, and whether faces come as bytes
        /// or a DataTable. An eleven-argument call with an int-literal card and a byte[] of faces
        /// binds to the second overload, because a constant int in range converts to UInt32 but not
        /// to string.
        /// </summary>
        public abstract bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, byte[] faceTemplates);
        public abstract bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup, byte[] faceTemplates);
        public abstract bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, string RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup, DataTable dtFaces);
        /// <summary>
        /// Takes one enroll number. The two GetAllUserInfo overloads below cover every user, one of
        /// them with flags for fingerprints, faces and palms.
        /// </summary>
        public abstract DataTable GetUserInfo(int dwEnrollNumber);
        public abstract DataTable GetAllUserInfo();
        public abstract DataTable GetAllUserInfo(bool getFingerPrint, bool getFaces, bool getPalm);
        public abstract string FirmwareVersion();
        public abstract DataTable GetGeneralLogData(bool byPeriod, DateTime startDate, DateTime endDate);
        public abstract bool StartRealTimeReads();
        public abstract bool StopRealTimeReads();
        /// <summary>
        /// UnlockDoor has a second overload further down that also takes a device id and
        /// manualClosing. Restart is split the same way, with and without a device id.
        /// </summary>
        public abstract bool UnlockDoor(int delay, int doorNumber);
        public abstract bool SetTZInfo(int timeZoneNumber, Hashtable weekTimeZone);
        public abstract bool SetGroupTZ(int groupId, ArrayList timeZoneIds);
        public abstract bool SetUserGroup(int enrollNumber, string idGroup, int userGroup);
        public abstract bool ReadCard();
        public abstract string ReadCardWithReturn();
        public abstract string ReadFingerPrint();
        public abstract DataTable ReadFingerPrintZKUSBv10();
        public abstract bool SwitchRelay(string idDevice, int doorNumber, bool activate);
        public abstract bool SetAccessPeriodOfTime(DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3);
        public abstract bool Beep(int delayMS);
        public abstract bool PlaySound(int index);
        public abstract bool ClearLCD();
        public abstract bool WriteToLCD(int row, int col, string text);
        public abstract string ProductCode();
        public abstract bool DeleteEnrollData(int dwEnrollnumber, int dwBackupNumber);
        public abstract int GetDeviceStatus(int dwInfo);
        public abstract DataTable GetEnrollDataStr(int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber);
        public abstract bool SetUserInfo(int dwEnrollNumber, string name, string password, int privilege, bool enabled, string RFIDCardnumber, string startTime, string endTime);
        public abstract bool SetUserInfo(int dwEnrollNumber, string name, string password, int privilege, bool enabled, string RFIDCardnumber, bool hasAccess, string group, string startTime, string endTime);
        public abstract bool StartIdentifyMode();
        public abstract bool StartEnroll(int userId, int fingerID);
        public abstract byte[] StartEnrollWithReturn(int userId, int fingerID);
        public abstract bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword);
        public abstract bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes);
        public abstract bool SetFace(int machineNumber, int dwEnrollNumber, int faceIndex, string strFaceData, int length);
        public abstract bool Restart();
        public abstract void SetCardNumber(int index, uint cardNumber);
        public abstract bool RefreshData();
        public abstract bool ReleaseMovimentsOnBuffer();
        public abstract bool RemoveIDFromHashTable(string key);
        public abstract bool CancelOperation();
        public abstract bool ClearAdministrators();
        public abstract int GetDeviceInfo(int dwInfo);
        public abstract bool SetUserTZ(int enrollNumber, ArrayList timeZoneIds);
        public abstract bool EnableUser(int enrollNumber, bool enable);
        public abstract DataTable GetNewRecords();
        public abstract bool Restart(string idDevice);
        public abstract bool UnlockDoor(string idDevice, int delay, int doorNumber, bool manualClosing);
        public abstract bool SetTimeZone(string idTimeZone, int Sun1, int Sun2, int Sun3, int Mon1, int Mon2, int Mon3, int Tue1, int Tue2, int Tue3, int Wed1, int Wed2, int Wed3, int Thu1, int Thu2, int Thu3, int Fri1, int Fri2, int Fri3, int Sat1, int Sat2, int Sat3, int Hol1Time1, int Hol1Time2, int Hol1Time3, int Hol2Time1, int Hol2Time2, int Hol2Time3, int Hol3Time1, int Hol3Time2, int Hol3Time3);
        public abstract bool SetUserAuthorize(string idEmployee, string idTimeZone, int AuthorizeDoorId);
        public abstract bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes, int versionFingerPrint);
        public abstract bool CheckConnection();
        public abstract string ReadTag();
        public abstract bool WriteTag(string tagNumber);
        public abstract string ReadSystemInfo();
        public abstract string ReadConfig();
        public abstract bool SetConfigurations(bool dhcp, bool useServer, bool syncTime, string ipAddress, string gateway, string subnetMask, string serverIP, string port);
        public abstract bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4, string group5);
        public abstract bool deleteInbioMultiCard(string index, string group);
        public abstract bool SetPalm(int machineNumber, int dwEnrollNumber, int index, string template);
        /// <summary>
        /// The only job with an out parameter: strResult carries a text result beside the bool, so
        /// an override must assign it on every path that returns, as C# requires for out
        /// parameters.
        /// </summary>
        public abstract bool InbioData(int type, string tableName, string data, string filter, string options, out string strResult);
        public abstract bool SendInbioInformation();
        public abstract string ScreenShot(string path);
        public abstract bool SendTextLedPanel(int window, string text, string color, int font);
        public abstract bool SendStaticTextLedPanel(int window, string text, string color, int font, int width, int height);
        public abstract bool SendPictureLedPanel(int window, int width, int height, string picture);
        public abstract bool SupremaRemoveDoor();
        public abstract bool SupremaAddDoor(string doorName, int timeout, int relay, int doorPort, int doorSwitchType);
        public abstract bool SupremaAuthConfig(string authMode, bool useServerMatching, bool useFullAccess, int authTimeout);
        public abstract bool SupremSystemConfig(int timezone, bool syncTime, bool useInterphone, bool keyEncrypted, bool useJobCode, bool useAlphanumericID, int cameraFrequency, bool secureTamper);
        public abstract bool ClearCountPeople();

        #endregion

    }
}
