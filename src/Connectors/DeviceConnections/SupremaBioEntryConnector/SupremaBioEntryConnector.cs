/*
 * Drives a fingerprint and card terminal through the native BSSDK library and implements the
 * DeviceConnection contract for one device at one IP address. When _supremaMode is 1, most
 * operations start the shared SupremaServer service if it is not running and forward the call to
 * it with this device's IP. Otherwise they use the socket handle that ConnectEthernet opens and
 * stores in _handle. In direct mode a timer polls the device's log cache and raises UserVerify for
 * each movement. Many methods that read or change device data stop that timer first and restart it
 * afterwards, on failure as well, so polls do not run during those commands. Native buffers are
 * allocated with Marshal.AllocHGlobal, filled by BSSDK calls, copied into managed structures and
 * freed; most failures are caught, stored in _lastError and _lastErrorString and raised through
 * ErrorConnectingDevice.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections;
using DeviceConnections;
using System.Runtime.InteropServices;
using System.Data;
using System.Timers;
using System.Threading;
using AccessUtils;
using SupremaServer;

namespace SupremaBioEntryConnector
{
    /// <summary>
    /// Holds one device's connection state: the BSSDK handle, the polling timer and the last
    /// enrolled template. Identity and settings such as _idDevice, _name, _ip, _port, _serialNumber
    /// and _supremaMode are not declared here; they come from the DeviceConnection base, which the
    /// constructor fills first.
    /// </summary>
    public class SupremaBioEntryConnector : DeviceConnection
    {

        #region Constants

        /// <summary>
        /// Bytes in one scanned template. A stored finger is NUMBER_OF_SCANS scans laid end to end,
        /// so every per-finger offset in this class steps by 384 * 2 = 768 bytes; finger 1 of a
        /// user starts at byte 768.
        /// </summary>
        private const int TEMPLATE_SIZE = 384;	// 384*2 when enrolling
        /// <summary>
        /// Scans captured per finger in StartEnroll. PerformSetUserInfo also uses it to cap the
        /// finger count and to size the fingerChecksum and isDuress arrays it sends.
        /// </summary>
        private const int NUMBER_OF_SCANS = 2;
        /// <summary>
        /// Passed as the device type argument of BS_SetDeviceID together with the serial number
        /// when the socket is opened.
        /// </summary>
        private const int _deviceTypeSuprema = 1;

        #endregion

        #region memberVariables

        /// <summary>
        /// Template buffer filled by StartEnroll and StartEnrollWithReturn. Each call replaces it
        /// with a new 768-byte array, or with the server's array in mode 1, before filling it, so
        /// it only holds the most recent enrolment.
        /// </summary>
        byte[] _templateFinal;
        /// <summary>
        /// Prefix of access group names built in SetGroupTZ; the group id is appended after an
        /// underscore.
        /// </summary>
        private const string ACCESS_GROUP_NAME = "AccessGroup";
        /// <summary>
        /// Prefix of schedule names built in SetTZInfo; the schedule id is appended after an
        /// underscore, giving for example AccessTZ_3.
        /// </summary>
        private const string ACCESS_TZ_NAME = "AccessTZ";
        /// <summary>
        /// Native connection handle written by BS_OpenSocket and passed to every direct-mode BSSDK
        /// call. It is 0 before the first connect and is set back to 0 when opening the socket
        /// fails. Mode 1 never uses it.
        /// </summary>
        private int _handle;
        /// <summary>
        /// Polling timer for real-time movements. It is created stopped in LoadInitialData and only
        /// StartRealTimeReads and StopRealTimeReads switch it on and off. Its Elapsed event runs on
        /// a thread-pool thread and repeats until stopped.
        /// </summary>
        private System.Timers.Timer _realTimeLog;
        /// <summary>
        /// Polling period in milliseconds, already corrected to 1500 when the configured value is
        /// zero or negative.
        /// </summary>
        private int _intervalTimerRealTime;
        #endregion

        #region Constructor

        public SupremaBioEntryConnector(string idDevice, string name, string location, UInt32 serialNumber, string ip, int port,
            int intervalRealTime, int supremaMode, SupremaServer.SupremaServer supremaServer, Boolean timeDevice, Boolean accessDevice,
            Boolean deleteMovimentsAfterImport,
            Boolean isIntegrated, Boolean needCardConversion, Boolean needSentTwoCards, int numberToAddTwoCards, Boolean useGroups,
            int addHoursInDaylightSavings, int deviceTimeZone, int valueAddInSummerTime,
            Boolean timeAndAccessMovementDefinedInDevice, bool exclusiveTaskDevice, int secondsToIgnoreMovementsFromIntegrationDevice, Boolean realTimeMovs) :
            base(idDevice, name, location, serialNumber, ip, port, intervalRealTime, supremaMode, supremaServer, timeDevice, accessDevice, deleteMovimentsAfterImport, isIntegrated, needCardConversion, needSentTwoCards, numberToAddTwoCards,
            useGroups, addHoursInDaylightSavings, deviceTimeZone, valueAddInSummerTime, timeAndAccessMovementDefinedInDevice, exclusiveTaskDevice, secondsToIgnoreMovementsFromIntegrationDevice, realTimeMovs)
        {
            // No socket is open yet; ConnectEthernet fills this handle.
            _handle = 0;

            // A zero or negative interval falls back to 1500 ms, for example 0 becomes 1500. The
            // base constructor has already received the uncorrected value; only the local timer
            // uses the corrected one.
            if (intervalRealTime <= 0)
                intervalRealTime = 1500;

            _intervalTimerRealTime = intervalRealTime;

            // Must run after _intervalTimerRealTime is set, because it copies that value into the
            // timer's Interval.
            LoadInitialData();

            this._timeTrackDeviceType = DeviceConnection.TimeTrackDevicesType._9000BioEntry;
            this._deviceType = DeviceConnection.DevicesType._SupremaBioEntry;

            // The SDK is initialised once per process: _supremaInitSDK is a static flag on
            // DeviceConnection shared by every connector, so only the first instance pays for
            // BS_InitSDK.
            if (!_supremaInitSDK)
            {
                InitSDK();
            }
        }

        #endregion
        #region private functions

        /// <summary>
        /// Creates the polling timer and wires its handler without starting it. Polling begins only
        /// when StartRealTimeReads runs, which ConnectEthernet does after a successful direct
        /// connection.
        /// </summary>
        private void LoadInitialData()
        {
            _realTimeLog = new System.Timers.Timer();
            _realTimeLog.Interval = _intervalTimerRealTime;
            _realTimeLog.Elapsed += new System.Timers.ElapsedEventHandler(_realTimeLog_Elapsed);
        }

        /// <summary>
        /// Runs on each timer tick. It reads the records waiting in the device's log cache, logs
        /// every one and raises UserVerify only for records with a non-zero userID and an eventType
        /// other than 23. Exceptions are logged and swallowed, so a failed poll never stops the
        /// timer; the next tick simply tries again.
        /// </summary>
        private void _realTimeLog_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Room for 128 records; BS_ReadLogCache writes how many it filled into cntLogR,
                // and only that many are converted below.
                IntPtr pLogRecordArray = Marshal.AllocHGlobal(128 * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));
                Int32 cntLogR = 0;
                BSSDK.BS_ReadLogCache(_handle, ref cntLogR, pLogRecordArray);

                for (int i = 0; i < cntLogR; i++)
                {
                    // Record i lies i record-sizes past the start of the buffer; with a record
                    // size s, record 3 starts at byte 3 * s. PtrToStructure copies it into a
                    // managed struct.
                    BSSDK.BSLogRecord recordLog = (BSSDK.BSLogRecord)Marshal.PtrToStructure(new IntPtr(pLogRecordArray.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSLogRecord))),
                      typeof(BSSDK.BSLogRecord));
                    this.LogMessage(string.Format("eventTime: {0}, eventType: {1}, subEvent: {2}, tnaEvent: {3}, ", recordLog.eventTime,
                                recordLog.eventType, recordLog.subEvent, recordLog.tnaEvent));
                    if (recordLog.userID != 0 && recordLog.eventType != 23)
                    {
                        // eventTime counts seconds from 1970-01-01 and is added without any time
                        // zone conversion; for example 86400 gives 1970-01-02 00:00.
                        DateTime dtLog = new DateTime(1970, 1, 1).AddSeconds(recordLog.eventTime);
                        // Shifts movements that fall inside local daylight saving time by the
                        // configured number of hours; with AddHoursInDaylightSavings = 1 a 10:00
                        // record becomes 11:00. A setting of 0 skips the check entirely.
                        if (this.AddHoursInDaylightSavings != 0 && TimeZoneInfo.Local.IsDaylightSavingTime(dtLog))
                        {
                            dtLog = dtLog.AddHours(this.AddHoursInDaylightSavings);
                        }

                        // Drops records whose time falls before 2001; an eventTime of 0 decodes to
                        // 1970 and is never reported.
                        if (dtLog.Year > 2000)
                        {
                            // The user id, event type, corrected time and tnaEvent come from the
                            // record; the 1, the two "-1" strings and the final -1 are the same
                            // for every movement raised from this poll.
                            this.UserVerify(this, new DeviceConnVerifyEventArgs(this._idDevice, this._name, this._ip,
                                                              Convert.ToInt32(recordLog.userID), Convert.ToInt32(recordLog.eventType), dtLog, 1, "-1", "-1", Convert.ToInt32(recordLog.tnaEvent), -1));
                        }

                    }
                }

                // Freed only after the loop, because each PtrToStructure above reads from this
                // buffer.
                Marshal.FreeHGlobal(pLogRecordArray);
            }
            catch (Exception ex)
            {
                this.LogMessage("Error _realTimeLog_Elapsed on device" + this._name, ex);
            }
        }


        #endregion

        #region Override Functions

        /// <summary>
        /// Initialises the native SDK unless the shared static flag says it already happened. The
        /// flag is set only on BS_SUCCESS, so after a failure the next call, for example from
        /// ConnectEthernet, tries again.
        /// </summary>
        public override bool InitSDK()
        {
            if (DeviceConnection._supremaInitSDK)
                return true;

            this.LogMessage("BSSDK.BS_InitSDK();  ");

            int bsResult = BSSDK.BS_InitSDK();

            if (bsResult != BSSDK.BS_SUCCESS)
            {
                this.LogMessage("BSSDK.BS_InitSDK(); return false  ");
                return false;
            }

            DeviceConnection._supremaInitSDK = true;
            this.LogMessage("BSSDK.BS_InitSDK(); return true  ");
            return true;
        }

        /// <summary>
        /// Connects the device and starts polling. In mode 1 it only makes sure the server service
        /// runs and reports the device as connected. In direct mode it opens the socket, binds the
        /// serial number, sets a timeout and clears the log cache, in that order; a failure in any
        /// required step jumps to the catch, which raises ErrorConnectingDevice with
        /// EE_INVALID_DEVICE_TYPE and returns false.
        /// </summary>
        public override bool ConnectEthernet()
        {
            try
            {
                int bsResult = 0;

                // Covers an earlier BS_InitSDK failure; without initialisation the socket calls
                // below cannot succeed.
                if (!DeviceConnection._supremaInitSDK)
                {
                    this.LogMessage("ConnectEthernet: InitSDK();  ");
                    this.InitSDK();
                }

                // In mode 1 no socket is opened and _handle stays 0; the server handles every
                // later device call.
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    _connected = true;
                    this.ConnectedDevice(this, this._idDevice);
                    return true;
                }

                this.LogMessage("result before:  " + bsResult);
                this.LogMessage("_handle before: " + this._handle);

                // On success BS_OpenSocket writes the new handle into _handle through the ref
                // argument.
                bsResult = BSSDK.BS_OpenSocket(this._ip, this._port, ref this._handle);

                this.LogMessage("device: " + this._name + ", handle: " + this._handle);
                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    // Keeps a half-written handle from being used by later calls after a failed
                    // open.
                    this._handle = 0;
                    this.LogMessage("_serialNumber:  " + this._serialNumber);
                    this.LogMessage("_deviceTypeSuprema:  " + _deviceTypeSuprema);
                    this.LogMessage("Error BSSDK.OpenSocket:  " + bsResult);
                    throw new Exception();
                }

                // Associates the opened handle with this device's serial number and the device
                // type constant.
                bsResult = BSSDK.BS_SetDeviceID(this._handle, this._serialNumber, _deviceTypeSuprema);
                this.LogMessage("result BSSDK.BS_SetDeviceID:  " + bsResult);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    this.LogMessage("Error BS_SetDeviceID:  " + bsResult);
                    throw new Exception();
                }

                // A failed timeout setting is only logged; the inner try keeps it from aborting
                // the connection.
                try
                {
                    // The timeout value is 30000 ms, that is 30 seconds per device call.
                    bsResult = BSSDK.BS_SetDefaultTimeout(this._handle, 30000);
                    this.LogMessage("result BSSDK.BS_SetDefaultTimeout:  " + bsResult);

                    if (bsResult != BSSDK.BS_SUCCESS)
                    {
                        this.LogMessage("Error BS_SetDefaultTimeout:  result= " + bsResult);
                    }
                }
                catch (Exception dex)
                {
                    this.LogMessage("Error BS_SetDefaultTimeout:  exception= " + dex.Message, dex);
                }

                // Empties the device's log cache before polling starts, so the timer's first read
                // does not return movements cached before this connection; a failure here aborts
                // the connect.
                bsResult = BSSDK.BS_ClearLogCache(this._handle);
                this.LogMessage("result BSSDK.BS_ClearLogCache:  " + bsResult);
                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    this.LogMessage("Error BS_ClearLogCache:  " + bsResult);
                    throw new Exception();
                }

                // Marks the connection, tells listeners and only then starts polling, so the timer
                // never runs on a connection that has not been reported.
                _connected = true;
                this.ConnectedDevice(this, this._idDevice);
                this.StartRealTimeReads();
                return true;
            }
            catch (Exception ex)
            {
                this.LogMessage("ex:  " + ex.Message, ex);
                // Every direct-mode failure in this method, including a refused socket or a failed
                // cache clear, is reported with the same EE_INVALID_DEVICE_TYPE code.
                _lastError = LastError.EE_INVALID_DEVICE_TYPE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Serial connections are not offered by this class: the call always reports
        /// EE_SET_PROPERTY_FAILED through ErrorConnectingDevice and returns false.
        /// </summary>
        public override bool ConnectCOM()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Closes the direct socket, then clears _connected, raises DisconnectedDevice and stops
        /// polling, in that order. In mode 1 it returns true at once and changes nothing. A close
        /// failure reports EE_FAILED_TO_DISCONNECT and leaves _connected and the timer as they
        /// were.
        /// </summary>
        public override bool Disconnect()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    return true;
                }

                int bsResult = BSSDK.BS_CloseSocket(this._handle);

                if (bsResult == BSSDK.BS_SUCCESS)
                {
                    this._connected = false;
                    this.DisconnectedDevice(this, this._idDevice);
                    this.StopRealTimeReads();
                    return true;

                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                _lastError = LastError.EE_FAILED_TO_DISCONNECT;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Returns true without any device call, whatever enable is.
        /// </summary>
        public override bool EnableDevice(bool enable)
        {
            try
            {
                return true;

            }
            catch
            {
                _lastError = LastError.EE_FAILED_TO_ENABLE_DEVICE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Deletes the device's stored log. In mode 1 the server does it for this IP; in direct
        /// mode BS_DeleteLog is called with 0 as its count argument. A failure is reported as
        /// EE_FAILED_TO_CONNECT and the method returns false.
        /// </summary>
        public override bool ClearLog(bool byPeriod, DateTime startDate, DateTime endDate)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.ClearLog(this._ip);
                }
                int deleteLogCount = 0;
                Int32 bsResult = BSSDK.BS_DeleteLog(this._handle, 0, ref deleteLogCount);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }
                return true;

            }
            catch
            {
                _lastError = LastError.EE_FAILED_TO_CONNECT;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Wipes the device: first the log, then every user. If the log deletion fails, the user
        /// deletion is not attempted; either failure reports EE_ERROR_DELETE_DATA and returns
        /// false.
        /// </summary>
        public override bool ClearAllData()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.ClearAllData(this._ip);
                }
                int delLogCount = 0;
                Int32 bsResult = BSSDK.BS_DeleteLog(this._handle, 0, ref delLogCount);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                bsResult = BSSDK.BS_DeleteAllUser(this._handle);
                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }
                return true;
            }
            catch
            {
                _lastError = LastError.EE_ERROR_DELETE_DATA;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Sets the device clock from this computer's local time plus an hour offset. Polling is
        /// stopped around the call and restarted both on success and in the catch. Failures report
        /// EE_FAILED_SET_TIME.
        /// </summary>
        public override bool SetDeviceTime(int timeZoneGMT)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.SetDeviceTime(this._ip, timeZoneGMT);
                }

                this.StopRealTimeReads();

                // Stopping a System.Timers.Timer does not wait for an Elapsed handler already
                // running, so this pause gives a poll in progress time to finish before the clock
                // is written.
                Thread.Sleep(200);

                DateTime dtLocalDate = DateTime.Now;

                // The offset is applied only within -12 to 12 hours; timeZoneGMT = 1 turns 10:00
                // into 11:00, while 13 is ignored and the local time is sent unchanged.
                if (timeZoneGMT <= 12 && timeZoneGMT >= -12)
                {
                    dtLocalDate = dtLocalDate.AddHours(timeZoneGMT);
                }

                // Adds the summer time hours when the computer's local zone is in daylight saving
                // time now; this is tested against the current moment, not the computed date.
                if (ValueAddInSummerTime != 0 && TimeZoneInfo.Local.IsDaylightSavingTime(DateTime.Now))
                {
                    dtLocalDate = dtLocalDate.AddHours(ValueAddInSummerTime);
                }

                // Seconds between 1970-01-01 and the computed local time, truncated to whole
                // seconds; 1970-01-02 00:00:30 gives 86430.
                int time_t = (int)((dtLocalDate.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);

                int bsResult = BSSDK.BS_SetTime(this._handle, time_t);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                this.StartRealTimeReads();

                return true;
            }
            catch
            {
                this.StartRealTimeReads();
                _lastError = LastError.EE_FAILED_SET_TIME;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Sends the user with 0xff as the schedule group, which PerformSetUserInfo turns into the
        /// access group mask 0xffffffff. faceTemplates is not sent.
        /// </summary>
        public override bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, byte[] faceTemplates)
        {
            return PerformSetUserInfo(enrollNumber, name, password, enabled, privilege, RFIDCardnumber, numberOfFingers, templates, cardCustomID, 0xff);
        }

        /// <summary>
        /// Same as the overload above but with the caller's schedule group; faceTemplates is not
        /// sent.
        /// </summary>
        public override bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup, byte[] faceTemplates)
        {
            return PerformSetUserInfo(enrollNumber, name, password, enabled, privilege, RFIDCardnumber, numberOfFingers, templates, cardCustomID, scheduleGroup);
        }

        /// <summary>
        /// Returns true in both modes without sending the user, card or fingerprints to the device.
        /// </summary>
        public override bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, string RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup, DataTable dtFaces)
        {
            
            //NOT SUPPORTED - Does not support face to send
            return true;
        }

        /// <summary>
        /// Builds the user header, fills password, card, checksums and privilege, and enrolls the
        /// user with its templates through BS_EnrollUserBEPlus. Polling is stopped for the duration
        /// and restarted on both success and failure. Any exception, including a null templates
        /// array, ends in the catch, which reports EE_ERROR_SENDING_USER_TO_DEVICE and returns
        /// false.
        /// </summary>
        private bool PerformSetUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.PerformSetUserInfo(this._ip, enrollNumber, name, password, enabled, privilege, RFIDCardnumber, numberOfFingers, templates, cardCustomID, scheduleGroup);
                }

                this.StopRealTimeReads();

                System.Threading.Thread.Sleep(200);

                // An empty template array is replaced by 768 zero bytes, one finger's worth, so
                // the enroll call always receives a buffer.
                if (templates.Length == 0)
                {
                    templates = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];
                }

                int checksum = 0;

                // At most NUMBER_OF_SCANS fingers are sent; a request for 3 fingers becomes 2.
                if (numberOfFingers > NUMBER_OF_SCANS)
                {
                    numberOfFingers = NUMBER_OF_SCANS;
                }

                BSSDK.BEUserHdr userHdr;
                userHdr = new BSSDK.BEUserHdr();
                userHdr.fingerChecksum = new UInt16[NUMBER_OF_SCANS];
                userHdr.isDuress = new byte[NUMBER_OF_SCANS];
                userHdr.cardFlag = 0x00;
                userHdr.cardVersion = 0x13;
                userHdr.dualMode = 0x00;
                userHdr.numOfFinger = (UInt16)numberOfFingers;
                userHdr.userID = (UInt32)enrollNumber;
                userHdr.securityLevel = 260;
                userHdr.opMode = 0x00;
                userHdr.cardCustomID = 0x00;
                userHdr.version = 0x13;
                // The top three bytes of the mask are always set and the low byte carries the
                // schedule group: group 5 gives 0xffffff05 and group 0xff gives 0xffffffff. The
                // low byte only has room for groups 0 to 255.
                userHdr.accessGroupMask = 0xffffff00;
                userHdr.accessGroupMask += (UInt32)scheduleGroup;

                // This is the card flag value that reaches the device; the 0x00 set above is
                // overwritten here.
                userHdr.cardFlag = 0x01;

                try
                {
                    // Convert.ToByte accepts 0 to 255; anything else, such as 300 or -1, throws
                    // and the custom id falls back to 1.
                    userHdr.cardCustomID = Convert.ToByte(cardCustomID);
                }
                catch (Exception ex)
                {
                    this.LogMessage("Error converting cardCustomID!", ex);
                    userHdr.cardCustomID = 1;
                }

                try
                {
                    // The password is sent as its decimal text in a 17-byte zero-filled field;
                    // 1234 becomes the four characters "1234" followed by zeros. An int never
                    // needs more than 11 characters, so the copy always fits.
                    userHdr.password = new byte[17];
                    byte[] byBuff = Encoding.Default.GetBytes(password.ToString());
                    Buffer.BlockCopy(byBuff, 0, userHdr.password, 0, byBuff.Length);
                }
                catch (Exception ex)
                {
                    this.LogMessage("Error converting password!", ex);

                    // On a conversion error the header carries an empty password array instead of
                    // the 17-byte field.
                    userHdr.password = new byte[0];
                }

                if (enabled)
                    userHdr.disabled = 0x00;
                else
                    userHdr.disabled = 0x01;


                // Each finger's checksum is the sum of the bytes of its 768-byte block, truncated
                // to 16 bits; a sum of 70000 is stored as 70000 - 65536 = 4464. The bound on
                // templates.Length stops the sum at the end of a short array.
                for (Int32 i = 0; i < numberOfFingers; i++)
                {
                    checksum = 0;

                    for (int j = i * TEMPLATE_SIZE * NUMBER_OF_SCANS; j < (i + 1) * TEMPLATE_SIZE * NUMBER_OF_SCANS && j < templates.Length; ++j)
                    {
                        checksum += templates[j];
                    }
                    userHdr.fingerChecksum[i] = (UInt16)checksum;
                }

                // User maps to 0xF1 and the supervisor, administrator, install admin and enroller
                // types map to 0xF0; BuildAllUserInfoTable maps those two values back. Any other
                // privilege leaves adminLevel at the struct's default.
                if (privilege == (int)DeviceConnection.DevicesUserType.User)
                {
                    userHdr.adminLevel = 0xF1;
                }
                else if ((privilege == (int)DeviceConnection.DevicesUserType.Supervisor) ||
                        (privilege == (int)DeviceConnection.DevicesUserType.Administrator) ||
                        (privilege == (int)DeviceConnection.DevicesUserType.InstallAdmin) ||
                        (privilege == (int)DeviceConnection.DevicesUserType.Enroller))
                {
                    userHdr.adminLevel = 0xF0;
                }

                userHdr.cardID = RFIDCardnumber;

                // The header is marshalled into an unmanaged block for the call and freed right
                // after it, before the result is checked, so no path leaves the block allocated.
                IntPtr userHdrPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)));
                Marshal.StructureToPtr(userHdr, userHdrPtr, true);

                // The template array is passed as it is; finger i is read from offset i * 768, the
                // layout StartEnroll produces.
                int bsResult = BSSDK.BS_EnrollUserBEPlus(this._handle, userHdrPtr, templates);

                Marshal.FreeHGlobal(userHdrPtr);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                // Polling resumes only after a successful enroll; the catch restarts it on the
                // failure path.
                this.StartRealTimeReads();

                return true;
            }
            catch (Exception e)
            {
                this.LogMessage("Error send user to device!", e);
                this.StartRealTimeReads();
                _lastError = LastError.EE_ERROR_SENDING_USER_TO_DEVICE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Reads one user as a single-row table through ReadUser, stopping polling around the read.
        /// ReadUser throws when the device cannot return the user, which lands here as
        /// EE_ERROR_READ_DATA and a null result.
        /// </summary>
        public override DataTable GetUserInfo(int dwEnrollNumber)
        {
            try
            {
                this.StopRealTimeReads();
                DataTable dt = this.ReadUser((uint)dwEnrollNumber);
                this.StartRealTimeReads();
                return dt;
            }
            catch (Exception e)
            {
                this.StartRealTimeReads();
                _lastError = LastError.EE_ERROR_READ_DATA;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return null;
            }
        }

        /// <summary>
        /// Builds the table of all users with their fingerprint templates. In direct mode it reads
        /// the user count, fetches all headers in one call, then fetches each user's templates
        /// separately. Polling is stopped for the whole read and restarted on both paths. Any
        /// failure reports EE_ERROR_READ_USERS and returns null.
        /// </summary>
        private DataTable BuildAllUserInfoTable(bool getFingerPrints)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.BuildAllUserInfoTable(this._ip, getFingerPrints);
                }

                this.StopRealTimeReads();
                DataTable dataTableUsers = AccessUtils.AccessUtils.GenerateUserInformationTable();
                DataTable dataTableUserTemplates = new DataTable();
                Int32 numUser = 0;
                Int32 numTemplate = 0;
                // numUser from this call sizes the header buffer below; numTemplate is only
                // logged.
                Int32 bsResult = BSSDK.BS_GetUserDBInfo(_handle, ref numUser, ref numTemplate);

                this.LogMessage("result BS_GetUserDBInfo: " + bsResult);
                this.LogMessage("numUser BS_GetUserDBInfo: " + numUser);
                this.LogMessage("numTemplate BS_GetUserDBInfo: " + numTemplate);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                BSSDK.BEUserHdr[] userHdrArray = new BSSDK.BEUserHdr[numUser];
                // Room for numUser headers; BS_GetAllUserInfoBEPlus writes back through numUser
                // how many it actually filled, and the loop uses that count.
                IntPtr pUserHdrArray = Marshal.AllocHGlobal(numUser * Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
                bsResult = BSSDK.BS_GetAllUserInfoBEPlus(_handle, pUserHdrArray, ref numUser);

                this.LogMessage("result BS_GetAllUserInfoBEPlus: " + bsResult);
                this.LogMessage("numUser BS_GetAllUserInfoBEPlus: " + numUser);

                // BS_ERR_NOT_FOUND is accepted alongside success, so a device with no users yields
                // an empty table instead of an error.
                if (bsResult != BSSDK.BS_SUCCESS && bsResult != BSSDK.BS_ERR_NOT_FOUND)
                {
                    this.LogMessage("if (result != BSSDK.BS_SUCCESS && result != BSSDK.BS_ERR_NOT_FOUND)");
                    this.LogMessage("result: " + bsResult);
                    this.LogMessage("BSSDK.BS_SUCCESS: " + BSSDK.BS_SUCCESS);
                    this.LogMessage("BSSDK.BS_ERR_NOT_FOUND: " + BSSDK.BS_ERR_NOT_FOUND);
                    Marshal.FreeHGlobal(pUserHdrArray);
                    throw new Exception();
                }
                try
                {
                    for (int i = 0; i < numUser; ++i)
                    {
                        userHdrArray[i] = (BSSDK.BEUserHdr)Marshal.PtrToStructure(new IntPtr(pUserHdrArray.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BEUserHdr))),
                          typeof(BSSDK.BEUserHdr));

                        // One extra device round trip per user. If GetUserTemplates returns null,
                        // the Copy call further down throws and the whole read fails through the
                        // inner catch.
                        dataTableUserTemplates = this.GetUserTemplates(userHdrArray[i].userID, userHdrArray[i].numOfFinger);

                        Int32 privilege = 0;
                        // 0xF1 maps to User and 0xF0 to Administrator; any other level leaves
                        // privilege at 0.
                        if (userHdrArray[i].adminLevel == 0xF1)
                        {
                            privilege = (Int32)DevicesUserType.User;
                        }
                        else if (userHdrArray[i].adminLevel == 0xF0)
                        {
                            privilege = (Int32)DevicesUserType.Administrator;
                        }

                        Int32 cardCustomId = 1;
                        try
                        {
                            cardCustomId = Convert.ToInt32(userHdrArray[i].cardCustomID);
                        }
                        catch
                        {
                            cardCustomId = 1;
                        }

                        // The password field is decoded as UTF-8 and its NUL padding removed;
                        // "1234" followed by thirteen zero bytes becomes "1234".
                        string passwordString = System.Text.Encoding.UTF8.GetString(userHdrArray[i].password);
                        passwordString = passwordString.Replace("\0", string.Empty);

                        // Column order follows GenerateUserInformationTable: id, empty name,
                        // password, privilege, enabled as the inverse of disabled, card number as
                        // text, a copy of this user's template table, true, custom id and two
                        // empty tables.
                        dataTableUsers.Rows.Add(userHdrArray[i].userID, String.Empty, passwordString,
                                                privilege,
                                                !Convert.ToBoolean(userHdrArray[i].disabled),
                                                userHdrArray[i].cardID.ToString(),
                                                dataTableUserTemplates.Copy(), true, cardCustomId, new DataTable(), new DataTable());
                    }
                }
                catch (Exception ex)
                {
                    // Frees the header buffer before rethrowing, so the outer catch only has to
                    // restart polling and report the error.
                    this.LogMessage("BuildAllUserInfoTable error: " + ex.Message, ex);
                    Marshal.FreeHGlobal(pUserHdrArray);
                    throw;
                }

                // Released after the loop because every header above is read from this buffer.
                Marshal.FreeHGlobal(pUserHdrArray);
                this.StartRealTimeReads();
                return dataTableUsers;
            }
            catch (Exception e)
            {
                this.StartRealTimeReads();
                _lastError = LastError.EE_ERROR_READ_USERS;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return null;
            }
        }

        /// <summary>
        /// Always requests fingerprints.
        /// </summary>
        public override DataTable GetAllUserInfo()
        {
            return this.BuildAllUserInfoTable(true);
        }

        /// <summary>
        /// Reads one user's templates and returns them as a finger table with one row per finger:
        /// index, empty text, 768 and the template bytes. The finger count comes from the caller's
        /// header and sizes the buffer; the header this call writes is not read. Returns null when
        /// the device call fails.
        /// </summary>
        private DataTable GetUserTemplates(UInt32 ID, UInt16 numberOfFingers)
        {
            DataTable dataTableUserTemplates = AccessUtils.AccessUtils.GenerateFingerTable();
            // For 2 fingers this is 2 * 768 = 1536 bytes.
            byte[] allTemplates = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS * numberOfFingers];
            byte[] template = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];
            IntPtr pBSUserHdr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));
            int result = BSSDK.BS_GetUserBEPlus(this._handle, ID, pBSUserHdr, allTemplates);

            if (result != BSSDK.BS_SUCCESS)
            {
                Marshal.FreeHGlobal(pBSUserHdr);
                return null;
            }
            for (int tmpIndex = 0; tmpIndex < numberOfFingers; tmpIndex++)
            {
                Buffer.BlockCopy(allTemplates, tmpIndex * TEMPLATE_SIZE * NUMBER_OF_SCANS, template, 0, TEMPLATE_SIZE * NUMBER_OF_SCANS);
                // The row gets a clone because the template buffer is reused and overwritten for
                // the next finger.
                dataTableUserTemplates.Rows.Add(tmpIndex, string.Empty, TEMPLATE_SIZE * NUMBER_OF_SCANS, template.Clone());
            }
            Marshal.FreeHGlobal(pBSUserHdr);
            return dataTableUserTemplates;
        }

        /// <summary>
        /// Reads one user into a single-row user table. In mode 1 the server reads it; in direct
        /// mode the device is asked for the header and up to five fingers of templates. A failed
        /// read throws instead of returning null, leaving error reporting to GetUserInfo.
        /// </summary>
        private DataTable ReadUser(UInt32 ID)
        {
            if (this._supremaMode == 1)
            {
                if (!_supremaServer.startServer)
                {
                    _supremaServer.startService();
                }

                return _supremaServer.ReadUser(this._ip, ID);
            }

            DataTable dataTableUsers = AccessUtils.AccessUtils.GenerateUserInformationTable();
            DataTable dataTableUserTemplates = AccessUtils.AccessUtils.GenerateFingerTable();

            // Fixed room for five fingers: 768 * 5 = 3840 bytes.
            byte[] allTemplates = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS * 5];

            IntPtr pBSUserHdr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));


            int result = BSSDK.BS_GetUserBEPlus(this._handle, ID, pBSUserHdr, allTemplates);

            if (result != BSSDK.BS_SUCCESS)
            {
                Marshal.FreeHGlobal(pBSUserHdr);
                throw new Exception();
            }

            // The header is copied out before the native block is freed on the next line.
            BSSDK.BEUserHdr userHdr = (BSSDK.BEUserHdr)Marshal.PtrToStructure(pBSUserHdr, typeof(BSSDK.BEUserHdr));

            Marshal.FreeHGlobal(pBSUserHdr);

            byte[] template = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];

            // The finger count comes from the device header. With more than five fingers the copy
            // would run past the 3840-byte buffer and Buffer.BlockCopy would throw.
            for (int tmpIndex = 0; tmpIndex < userHdr.numOfFinger; tmpIndex++)
            {
                Buffer.BlockCopy(allTemplates, tmpIndex * TEMPLATE_SIZE * NUMBER_OF_SCANS, template, 0, TEMPLATE_SIZE * NUMBER_OF_SCANS);
                dataTableUserTemplates.Rows.Add(tmpIndex, string.Empty, TEMPLATE_SIZE * NUMBER_OF_SCANS, template.Clone());
            }

            Int32 cardCustomId = 1;
            try
            {
                cardCustomId = Convert.ToInt32(userHdr.cardCustomID);
            }
            catch
            {
                cardCustomId = 1;
            }

            // Unlike BuildAllUserInfoTable, the password column is left empty and any level other
            // than 0xF0 is reported as User.
            dataTableUsers.Rows.Add(userHdr.userID,
                                    String.Empty,
                                    String.Empty,
                                    userHdr.adminLevel == 0xF0 ? (Int32)DevicesUserType.Administrator : (Int32)DevicesUserType.User,
                                    !Convert.ToBoolean(userHdr.disabled),
                                    userHdr.cardID.ToString(),
                                     dataTableUserTemplates.Copy(), true, cardCustomId, new DataTable(), new DataTable());

            return dataTableUsers;

           
        }

        /// <summary>
        /// getFaces and getPalm have no effect; only getFingerPrint is passed on.
        /// </summary>
        public override DataTable GetAllUserInfo(bool getFingerPrint, bool getFaces, bool getPalm)
        {
            return this.BuildAllUserInfoTable(getFingerPrint);
        }

        /// <summary>
        /// Reads the device's system configuration and returns its firmware version as ASCII with
        /// trailing NUL bytes removed. A failure reports EE_NO_ALLOW_READ_PRODUCT_CODE and returns
        /// an empty string.
        /// </summary>
        public override string FirmwareVersion()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.FirmwareVersion(this._ip);
                }
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSSysInfoConfig)));

                if (BSSDK.BS_ReadSysInfoConfig(this._handle, ptr) != BSSDK.BS_SUCCESS)
                {
                    Marshal.FreeHGlobal(ptr);
                    throw new Exception();
                }

                BSSDK.BSSysInfoConfig sysconfig = (BSSDK.BSSysInfoConfig)Marshal.PtrToStructure(ptr, typeof(BSSDK.BSSysInfoConfig));
                Marshal.FreeHGlobal(ptr);
                return Encoding.ASCII.GetString(sysconfig.firmwareVersion).TrimEnd('\0');
            }
            catch
            {
                _lastError = LastError.EE_NO_ALLOW_READ_PRODUCT_CODE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return String.Empty;
            }
        }

        /// <summary>
        /// Reads the whole device log into a general log table. In direct mode it stops polling,
        /// gets the record count, reads records in pages into one native buffer and converts them.
        /// Failures log the exception, report EE_ERROR_READ_LOG, restart polling and return null.
        /// </summary>
        public override DataTable GetGeneralLogData(bool byPeriod, DateTime startDate, DateTime endDate)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.GetGeneralLogData(this._ip, this.AddHoursInDaylightSavings);
                }

                this.StopRealTimeReads();

                int logCount = 0;
                int readLogCount = 0;
                int cntRead = 0;

                DataTable dataTableGeneralLog = AccessUtils.AccessUtils.GenerateGeneralLogTable();

                Int32 bsResult = BSSDK.BS_GetLogCount(_handle, ref logCount);

                // On a failed count the connection is rebuilt once, Disconnect then
                // ConnectEthernet with two-second pauses, and the count is asked again; a second
                // failure aborts the read.
                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    Disconnect();
                    Thread.Sleep(2000);
                    ConnectEthernet();
                    Thread.Sleep(2000);
                    bsResult = BSSDK.BS_GetLogCount(_handle, ref logCount);
                }

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    this.LogMessage("Error Getting BS_GetLogCount: " + bsResult);
                    throw new Exception();
                }

                // Sized for exactly logCount records, the count reported before reading starts.
                IntPtr pLogRecordArray = Marshal.AllocHGlobal(logCount * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));

                // Each call writes its records at the current offset; the first page uses
                // BS_ReadLog and later pages BS_ReadNextLog. Reading stops when a page returns
                // fewer than 8192 records: 20000 records arrive as 8192, 8192 and 3616.
                do
                {
                    IntPtr pTempLog = new IntPtr(pLogRecordArray.ToInt64() + readLogCount * Marshal.SizeOf(typeof(BSSDK.BSLogRecord)));
                    if (readLogCount == 0)
                    {
                        bsResult = BSSDK.BS_ReadLog(_handle, 0, 0, ref cntRead, pTempLog);
                    }
                    else
                    {
                        bsResult = BSSDK.BS_ReadNextLog(_handle, 0, 0, ref cntRead, pTempLog);
                    }

                    if (bsResult != BSSDK.BS_SUCCESS)
                    {
                        this.LogMessage("Error BS_ReadLog or BS_ReadNextLog: " + bsResult);
                        Marshal.FreeHGlobal(pLogRecordArray);
                        throw new Exception();
                    }
                    readLogCount += cntRead;
                }
                while (cntRead == 8192);

                for (int i = 0; i < readLogCount; ++i)
                {
                    BSSDK.BSLogRecord recordLog = (BSSDK.BSLogRecord)Marshal.PtrToStructure(new IntPtr(pLogRecordArray.ToInt64() + i * Marshal.SizeOf(typeof(BSSDK.BSLogRecord))),
                      typeof(BSSDK.BSLogRecord));


                    // Only records with a user id from 1 to 0x7FFFFFFE become rows.
                    if (recordLog.userID > 0 && recordLog.userID < 0x7FFFFFFF)
                    {
                        // Seconds from 1970-01-01 without time zone conversion, as in the polling
                        // handler.
                        DateTime logDateTime = new DateTime(1970, 1, 1).AddSeconds(recordLog.eventTime);

                        if (this.AddHoursInDaylightSavings != 0 && TimeZoneInfo.Local.IsDaylightSavingTime(logDateTime))
                        {
                            logDateTime = logDateTime.AddHours(this.AddHoursInDaylightSavings);
                        }

                        // A time of -1 skips the record; the conversion above still succeeds for
                        // it, giving one second before 1970.
                        if (recordLog.eventTime == -1)
                            continue;

                        // Row order follows GenerateGeneralLogTable: user id as text, three zeros,
                        // the corrected time, "-1" and the tnaEvent.
                        dataTableGeneralLog.Rows.Add(recordLog.userID.ToString(), 0, 0, 0, logDateTime, "-1", Convert.ToInt32(recordLog.tnaEvent));
                    }
                }

                Marshal.FreeHGlobal(pLogRecordArray);
                this.StartRealTimeReads();
                return dataTableGeneralLog;
            }
            catch (Exception e)
            {
                this.StartRealTimeReads();
                this.LogMessage("Error Getting all movs from dev : " + this._name, e);
                _lastError = LastError.EE_ERROR_READ_LOG;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return null;
            }
        }

        /// <summary>
        /// Starts polling only when real-time movements are enabled and the device is in direct
        /// mode; otherwise it returns true without doing anything. Callers use it unconditionally
        /// after device work, so it has to stay harmless in mode 1.
        /// </summary>
        public override bool StartRealTimeReads()
        {
            if (!this.RealTimeMovs)
                return true;

            try
            {
                if (this._supremaMode == 0)
                {
                    _realTimeLog.Start();
                }

                return true;
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Mirror of StartRealTimeReads: stops the timer only in direct mode with real-time
        /// movements enabled.
        /// </summary>
        public override bool StopRealTimeReads()
        {
            if (!this.RealTimeMovs)
                return true;

            try
            {
                if (this._supremaMode == 0)
                {
                    _realTimeLog.Stop();
                }

                return true;
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// In direct mode with a positive delay it calls BS_RelayControlEx on relay 0 with false,
        /// then starts a new timer that calls it again with true after delay milliseconds; a delay
        /// of 3000 gives three seconds. A delay of zero or less returns true without any device
        /// call.
        /// </summary>
        public override bool UnlockDoor(int delay, int doorNumber)
        {
            if (this._supremaMode == 1)
            {
                if (!_supremaServer.startServer)
                {
                    _supremaServer.startService();
                }

                return _supremaServer.UnlockDoor(this._ip, delay, doorNumber);
            }

            if (delay > 0)
            {
                System.Timers.Timer tm = new System.Timers.Timer(delay);
                tm.Elapsed += new ElapsedEventHandler(delayTime_Elapsed);
                try
                {
                    BSSDK.BS_RelayControlEx(_handle, 0, 0, false);
                    tm.Start();
                    return true;
                }
                catch
                {
                    _lastError = LastError.EE_HAND_OR_DOOR_FUNCTION_TIME_INVALID;
                    _lastErrorString = GetStringFromLastError();
                    this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Stops its own timer first, because a System.Timers.Timer repeats by default and the
        /// relay call must run only once.
        /// </summary>
        void delayTime_Elapsed(object sender, ElapsedEventArgs e)
        {
            (sender as System.Timers.Timer).Stop();
            BSSDK.BS_RelayControlEx(_handle, 0, 0, true);
        }

        /// <summary>
        /// Writes one weekly schedule with id timeZoneNumber and then creates an access group with
        /// the same id that points at it. Polling is stopped during the update and restarted on
        /// both paths. Failures report EE_FAILED_TO_SET_TIME_ZONE and return false.
        /// </summary>
        public override bool SetTZInfo(int timeZoneNumber, Hashtable weekTimeZone)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.SetTZInfo(this._ip, timeZoneNumber, weekTimeZone, this._serialNumber);
                }

                this.StopRealTimeReads();

                System.Threading.Thread.Sleep(200);

                // Removes any schedule with this id before adding the new one. Its result is
                // overwritten by the add's result, so a schedule that did not exist does not stop
                // the update.
                int bsResult = BSSDK.BS_DeleteTimeScheduleEx(this._handle, timeZoneNumber);

                BSSDK.BSTimeScheduleEx timeSchedule;
                timeSchedule = new BSSDK.BSTimeScheduleEx();
                timeSchedule.name = new byte[32];
                timeSchedule.holiday = new int[2];
                // Nine time codes of five elements each; the loop below only writes codes 0 to 6,
                // and the rest stay zero.
                timeSchedule.timeCode = new BSSDK.BSTimeCodeEx[9];

                for (int i = 0; i < 9; ++i)
                {
                    timeSchedule.timeCode[i].codeElement = new BSSDK.BSTimeCodeElemEx[5];
                }

                timeSchedule.reserved = new Int32[2];
                timeSchedule.scheduleID = timeZoneNumber;
                // Names the schedule like AccessTZ_3; the 32-byte field holds any int id because
                // the name never exceeds 20 characters.
                byte[] pbyScheduleName = Encoding.Default.GetBytes(ACCESS_TZ_NAME + "_" + timeZoneNumber.ToString());
                Buffer.BlockCopy(pbyScheduleName, 0, timeSchedule.name, 0, pbyScheduleName.Length);

                AccessUtils.DayScheduleBlock auxDaySchedule = new AccessUtils.DayScheduleBlock();

                int auxIndex = -1;
                // The day index is the DayOfWeek value, Sunday 0 to Saturday 6. A key of any other
                // type throws an InvalidCastException, which ends in the catch.
                foreach (DayOfWeek key in weekTimeZone.Keys)
                {
                    auxIndex = (int)key;
                    AccessUtils.DayScheduleBlockCollection auxDayScheduleBlockCollection = (AccessUtils.DayScheduleBlockCollection)weekTimeZone[key];
                    // A day with more than five blocks aborts the update, because each time code
                    // has five elements.
                    if (auxDayScheduleBlockCollection.Count > 5)
                        throw new Exception();

                    for (int i = 0; i < auxDayScheduleBlockCollection.Count; i++)
                    {
                        auxDaySchedule = auxDayScheduleBlockCollection[i];

                        // Times are minutes after midnight: 08:30 gives 510 and 17:45 gives 1065.
                        timeSchedule.timeCode[auxIndex].codeElement[i].startTime = (UInt16)(auxDaySchedule.StartHour.Hour * 60 + auxDaySchedule.StartHour.Minute);
                        timeSchedule.timeCode[auxIndex].codeElement[i].endTime = (UInt16)(auxDaySchedule.StopHour.Hour * 60 + auxDaySchedule.StopHour.Minute);

                    }
                }

                IntPtr pBSTimeSchedule = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSTimeScheduleEx)));
                Marshal.StructureToPtr(timeSchedule, pBSTimeSchedule, true);
                bsResult = BSSDK.BS_AddTimeScheduleEx(this._handle, pBSTimeSchedule);
                Marshal.FreeHGlobal(pBSTimeSchedule);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                // The group gets the same id as the schedule and lists only that schedule;
                // SetGroupTZ stops and restarts polling again on its own.
                ArrayList auxIdGroupByTimeZone = new ArrayList();
                auxIdGroupByTimeZone.Add(timeZoneNumber);

                this.SetGroupTZ(timeZoneNumber, auxIdGroupByTimeZone);

                this.StartRealTimeReads();

                return true;
            }
            catch (Exception ex)
            {
                this.LogMessage(" ", ex);
                this.StartRealTimeReads();
                _lastError = LastError.EE_FAILED_TO_SET_TIME_ZONE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Replaces an access group: it deletes the group id, then adds it back with this device as
        /// its only reader and the given schedule ids. In mode 1 the server does the same with this
        /// device's serial number. Failures report EE_FAILED_TO_SET_TIME_ZONE.
        /// </summary>
        public override bool SetGroupTZ(int groupId, ArrayList timeZoneIds)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.SetGroupTZ(this._ip, groupId, timeZoneIds, this._serialNumber);
                }

                this.StopRealTimeReads();
                System.Threading.Thread.Sleep(200);

                int bsResult = BSSDK.BS_DeleteAccessGroupEx(this._handle, groupId);

                // The group holds at most 32 schedule ids, the size of its scheduleID array.
                if (timeZoneIds.Count > 32)
                {
                    throw new Exception();
                }

                BSSDK.BSAccessGroupEx accessGroup;
                accessGroup = new BSSDK.BSAccessGroupEx();
                accessGroup.name = new byte[32];
                accessGroup.readerID = new uint[32];
                accessGroup.scheduleID = new Int32[32];
                accessGroup.reserved = new Int32[2];

                accessGroup.groupID = groupId;
                // The name is UTF-16, two bytes per character, in a 32-byte field: AccessGroup_3
                // takes 26 bytes. Ids longer than four characters need 34 bytes or more, and
                // BlockCopy then throws.
                byte[] pbyAccessGroupName = Encoding.Unicode.GetBytes(ACCESS_GROUP_NAME + "_" + groupId);
                Buffer.BlockCopy(pbyAccessGroupName, 0, accessGroup.name, 0, pbyAccessGroupName.Length);
                accessGroup.numOfReader = 1;
                accessGroup.readerID[0] = this._serialNumber;


                for (int i = 0; i < timeZoneIds.Count; ++i)
                {
                    // Each ArrayList item must be a boxed Int32; any other type throws an
                    // InvalidCastException here.
                    accessGroup.scheduleID[i] = (Int32)timeZoneIds[i];
                }

                IntPtr pBSAccessGroup = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSAccessGroupEx)));
                Marshal.StructureToPtr(accessGroup, pBSAccessGroup, true);
                bsResult = BSSDK.BS_AddAccessGroupEx(this._handle, pBSAccessGroup);
                Marshal.FreeHGlobal(pBSAccessGroup);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                this.StartRealTimeReads();

                return true;
            }
            catch (Exception ex)
            {
                this.LogMessage(" ", ex);
                this.StartRealTimeReads();
                _lastError = LastError.EE_FAILED_TO_SET_TIME_ZONE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Moves a user to another access group by reading the user from the device, changing only
        /// the mask and enrolling the same header and templates again. userGroup 2 gives the mask
        /// 0xffffff02. Polling is stopped around the update; failures report
        /// EE_SET_PROPERTY_FAILED.
        /// </summary>
        public override bool SetUserGroup(int enrollNumber, string idGroup, int userGroup)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.SetUserGroup(this._ip, enrollNumber, idGroup, userGroup);
                }

                this.StopRealTimeReads();

                System.Threading.Thread.Sleep(200);

                // Room for five fingers of templates, the same as ReadUser; the buffer is sent
                // back unchanged by the second enroll.
                byte[] allTemplates = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS * 5];

                IntPtr pBSUserHdr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BEUserHdr)));

                int bsResult = BSSDK.BS_GetUserBEPlus(this._handle, (UInt32)enrollNumber, pBSUserHdr, allTemplates);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    Marshal.FreeHGlobal(pBSUserHdr);
                    throw new Exception();
                }

                BSSDK.BEUserHdr userHdr = (BSSDK.BEUserHdr)Marshal.PtrToStructure(pBSUserHdr, typeof(BSSDK.BEUserHdr));
                userHdr.accessGroupMask = 0xffffff00 + (UInt32)userGroup;
                Marshal.FreeHGlobal(pBSUserHdr);

                IntPtr pBSUserHdrEx = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSSDK.BSUserHdrEx)));
                Marshal.StructureToPtr(userHdr, pBSUserHdrEx, true);
                bsResult = BSSDK.BS_EnrollUserBEPlus(this._handle, pBSUserHdrEx, allTemplates);
                Marshal.FreeHGlobal(pBSUserHdrEx);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                this.StartRealTimeReads();

                return true;
            }
            catch (Exception ex)
            {
                this.LogMessage(" ", ex);
                this.StartRealTimeReads();
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Reads the card currently presented and raises RFIDCardVerify with its number and custom
        /// id. In mode 1 the server answers with a "number;customId" string, and "-1" means no
        /// card. A failed read or a bad number reports EE_INVALID_PARAM1 and returns false.
        /// </summary>
        public override bool ReadCard()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    string result = _supremaServer.ReadCard(this._ip);

                    if (result != "-1")
                    {
                        // "12345;1" gives card 12345 with custom id 1; a string without a
                        // semicolon returns false and raises no event.
                        string[] arrCard = result.Split(';');
                        if (arrCard.Length > 1)
                        {
                            UInt32 cardNumber = Convert.ToUInt32(arrCard[0]);
                            Int32 cardCustomId = Convert.ToInt32(arrCard[1]);
                            // Converting a negative custom id to UInt32 throws, which ends in the
                            // catch.
                            this.RFIDCardVerify(this, 
                                new RFIDCardVerifyEventArgs(this._idDevice, this._name, this._ip, cardNumber, Convert.ToUInt32(cardCustomId)));
                            return true;
                        }
                    }

                    return false;
                }

                this.StopRealTimeReads();
                UInt32 outCardID = 0;
                int outCardCustomID = 0;
                Int32 readCardRes = BSSDK.BS_ReadCardIDEx(this._handle, ref outCardID, ref outCardCustomID);

                if (readCardRes != BSSDK.BS_SUCCESS)
                {
                    throw new Exception("Error BSSDK.BS_ReadCardIDEx : " + readCardRes);
                }

                // Raised before polling resumes; a negative custom id makes Convert.ToUInt32 throw
                // and the event is not raised.
                this.RFIDCardVerify(this, new RFIDCardVerifyEventArgs(this._idDevice, this._name, this._ip, outCardID, 
                    Convert.ToUInt32(outCardCustomID)));
                this.StartRealTimeReads();
                return true;
            }
            catch (Exception ex)
            {
                this.StartRealTimeReads();
                this.LogMessage("Read card error!!", ex);
                _lastError = LastError.EE_INVALID_PARAM1;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Reads the presented card and returns it as "number;customId", the same format the server
        /// uses. Mode 1 passes the server string through as it is, "-1" included; a direct failure
        /// returns an empty string.
        /// </summary>
        public override string ReadCardWithReturn()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.ReadCard(this._ip);
                }

                this.StopRealTimeReads();
                UInt32 outCardID = 0;
                int outCardCustomID = 0;
                Int32 readCardRes = BSSDK.BS_ReadCardIDEx(this._handle, ref outCardID, ref outCardCustomID);

                if (readCardRes != BSSDK.BS_SUCCESS)
                {
                    throw new Exception("Error BSSDK.BS_ReadCardIDEx : " + readCardRes);
                }

                this.StartRealTimeReads();
                // Card 12345 with custom id 1 becomes "12345;1".
                return outCardID + ";" + outCardCustomID;
            }
            catch (Exception ex)
            {
                this.StartRealTimeReads();
                this.LogMessage("Read card error!!", ex);
                _lastError = LastError.EE_INVALID_PARAM1;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return "";
            }
        }

        /// <summary>
        /// Always reports EE_INVALID_DEVICE_TYPE through ErrorConnectingDevice and returns an empty
        /// string.
        /// </summary>
        public override string ReadFingerPrint()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_INVALID_DEVICE_TYPE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return String.Empty;
            }
        }

        /// <summary>
        /// Always reports EE_INVALID_DEVICE_TYPE and returns a new empty DataTable.
        /// </summary>
        public override DataTable ReadFingerPrintZKUSBv10()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_INVALID_DEVICE_TYPE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return new DataTable();
            }
        }

        /// <summary>
        /// Returns true without a device call; UnlockDoor is the path that switches a relay.
        /// </summary>
        public override bool SwitchRelay(string idDevice, int doorNumber, bool activate)
        {
            try
            {
                return true;
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false; access periods go through
        /// SetTZInfo instead.
        /// </summary>
        public override bool SetAccessPeriodOfTime(DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool Beep(int delayMS)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool PlaySound(int index)
        {
            try
            {
                return true;
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool ClearLCD()
        {
            try
            {
                return true;
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool WriteToLCD(int row, int col, string text)
        {
            try
            {
                return true;
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns null.
        /// </summary>
        public override string ProductCode()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return null;
            }
        }

        /// <summary>
        /// Deletes one user. A user that the device does not have counts as success, so repeated
        /// deletes are harmless. Other failures raise ErrorConnectingDevice with a fixed message
        /// but leave _lastError unchanged. A negative enroll number makes Convert.ToUInt32 throw,
        /// and nothing here catches it.
        /// </summary>
        public override bool DeleteEnrollData(int dwEnrollnumber, int dwBackupNumber)
        {
            if (this._supremaMode == 1)
            {
                if (!_supremaServer.startServer)
                {
                    _supremaServer.startService();
                }

                return _supremaServer.DeleteEnrollData(this._ip, dwEnrollnumber, dwBackupNumber);
            }

            int bsResult = BSSDK.BS_DeleteUser(_handle, Convert.ToUInt32(dwEnrollnumber));

            if (bsResult == BSSDK.BS_SUCCESS || bsResult == BSSDK.BS_ERR_NOT_FOUND)
                return true;

            this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs
                                                (this._idDevice,
                                                this._name,
                                                this._ip,
                                                DateTime.Now,
                                                "Nao foi possivel apagar o utilizador " + dwEnrollnumber
                                                ));

            return false;

        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns -1.
        /// </summary>
        public override int GetDeviceStatus(int dwInfo)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return -1;
            }
        }

        /// <summary>
        /// Returns the table built by GenerateFingerStrTable without reading anything from the
        /// device.
        /// </summary>
        public override DataTable GetEnrollDataStr(int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber)
        {
            try
            {
                return AccessUtils.AccessUtils.GenerateFingerStrTable();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return null;
            }
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SetUserInfo(int dwEnrollNumber,
                                    string name,
                                    string password,
                                    int privilege,
                                    bool enabled,
                                    string RFIDCardnumber,
                                    string startTime,
                                    string endTime)
        {
            return true;
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SetUserInfo(int dwEnrollNumber,
                                    string name,
                                    string password,
                                    int privilege,
                                    bool enabled,
                                    string RFIDCardnumber,
                                    bool hasAccess,
                                    string group,
                                    string startTime,
                                    string endTime)
        {
            return true;
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool StartIdentifyMode()
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Captures one finger and raises EnrollFingerUSB with the template. In direct mode the
        /// device scans twice and the two 384-byte scans are placed at offsets 0 and 384, which is
        /// the 768-byte per-finger layout PerformSetUserInfo sends. A failed scan is logged and
        /// returns false without raising ErrorConnectingDevice.
        /// </summary>
        public override bool StartEnroll(int userId, int fingerID)
        {
            try
            {
                _templateFinal = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];


                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    _templateFinal = _supremaServer.StartEnroll(this._ip, userId, fingerID);
                    EnrollFingerUSB(this, new EnrollFingerUSBEventArgs(this._idDevice, this._name, DateTime.Now, _templateFinal));
                    return true;
                }

                byte[] enrollTemplate = new byte[TEMPLATE_SIZE];
                int bsResult = 0;

                for (int i = 0; i < NUMBER_OF_SCANS; ++i)
                {
                    bsResult = BSSDK.BS_ScanTemplate(_handle, enrollTemplate);

                    if (bsResult != BSSDK.BS_SUCCESS)
                    {
                        this.LogMessage("Suprema BioEntry, read fingerprint error, result: " + bsResult);
                        return false;
                    }
                    Buffer.BlockCopy(enrollTemplate, 0, _templateFinal, i * TEMPLATE_SIZE, TEMPLATE_SIZE);
                }

                EnrollFingerUSB(this, new EnrollFingerUSBEventArgs(this._idDevice, this._name, DateTime.Now, _templateFinal));
                return true;
            }
            catch (Exception ex)
            {
                this.LogMessage("Suprema BionEntry:  StartEnroll  ", ex);
                _lastError = LastError.EE_ERROR_ENROLL;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }


        /// <summary>
        /// Same capture as StartEnroll but returns the template instead of raising an event. A
        /// failed scan returns null after logging; an exception also reports EE_ERROR_ENROLL.
        /// </summary>
        public override byte[] StartEnrollWithReturn(int userId, int fingerID)
        {
            try
            {
                _templateFinal = new byte[TEMPLATE_SIZE * NUMBER_OF_SCANS];


                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    _templateFinal = _supremaServer.StartEnroll(this._ip, userId, fingerID);
                    return _templateFinal;
                }

                byte[] enrollTemplate = new byte[TEMPLATE_SIZE];
                int bsResult = 0;

                for (int i = 0; i < NUMBER_OF_SCANS; ++i)
                {
                    bsResult = BSSDK.BS_ScanTemplate(_handle, enrollTemplate);

                    if (bsResult != BSSDK.BS_SUCCESS)
                    {
                        this.LogMessage("Suprema BioEntry, read fingerprint error, result: " + bsResult);
                        return null;
                    }
                    // Scan i lands at byte i * 384, so the second scan fills bytes 384 to 767.
                    Buffer.BlockCopy(enrollTemplate, 0, _templateFinal, i * TEMPLATE_SIZE, TEMPLATE_SIZE);
                }

                return _templateFinal;
            }
            catch (Exception ex)
            {
                this.LogMessage("Suprema BionEntry:  StartEnroll  ", ex);
                _lastError = LastError.EE_ERROR_ENROLL;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return null;
            }
        }




        /// <summary>
        /// Returns false without a device call.
        /// </summary>
        public override bool SetEnrollData(int dwEnrollNumber, 
                                            int dwBackupNumber, 
                                            int dwMachinePrivilege, 
                                            string dwEnrollData, 
                                            int dwPassword)
        {
            return false;
            
        }

        /// <summary>
        /// Returns false without a device call.
        /// </summary>
        public override bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes)
        {
            return false;
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool SetFace(int machineNumber, int dwEnrollNumber, int faceIndex, string strFaceData, int length)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }


        /// <summary>
        /// Restarts the device through BS_Reset, or through the server in mode 1. A failure reports
        /// EE_FAILED_TO_CONNECT and returns false.
        /// </summary>
        public override bool Restart()
        {

            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.Restart(this._ip);
                }

                int bsResult = BSSDK.BS_Reset(this._handle);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                return true;
            }
            catch
            {
                _lastError = LastError.EE_FAILED_TO_CONNECT;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED; nothing is stored.
        /// </summary>
        public override void SetCardNumber(int index, uint cardNumber)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
            }
        }

        /// <summary>
        /// Returns false without a device call.
        /// </summary>
        public override bool RefreshData()
        {
            return false;
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool ReleaseMovimentsOnBuffer()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool RemoveIDFromHashTable(string key)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_ERROR_CANCEL_OPERATION and returns false.
        /// </summary>
        public override bool CancelOperation()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_ERROR_CANCEL_OPERATION;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool ClearAdministrators()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns -1.
        /// </summary>
        public override int GetDeviceInfo(int dwInfo)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return -1;
            }
        }

        public override bool SetUserTZ(int enrollNumber, ArrayList timeZoneIds)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }

        public override bool EnableUser(int enrollNumber, bool enable)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }

        /// <summary>
        /// Raises EE_SET_PROPERTY_FAILED through ErrorConnectingDevice and then returns the result
        /// of GetGeneralLogData, which reads the whole device log.
        /// </summary>
        public override DataTable GetNewRecords()
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));

                return this.GetGeneralLogData(false, DateTime.Now, DateTime.Now);
            }
        }

        /// <summary>
        /// Same behaviour as Restart(): BS_Reset in direct mode, the server in mode 1,
        /// EE_FAILED_TO_CONNECT on failure.
        /// </summary>
        public override bool Restart(string idDevice)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.Restart(this._ip);
                }

                int bsResult = BSSDK.BS_Reset(this._handle);

                if (bsResult != BSSDK.BS_SUCCESS)
                {
                    throw new Exception();
                }

                return true;
            }
            catch
            {
                _lastError = LastError.EE_FAILED_TO_CONNECT;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Forwards delay and doorNumber to UnlockDoor(int, int).
        /// </summary>
        public override bool UnlockDoor(string idDevice, int delay, int doorNumber, bool manualClosing)
        {
            try
            {
                return UnlockDoor(delay, doorNumber);
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }


        public override bool SetTimeZone(string idTimeZone, int Sun1, int Sun2, int Sun3, int Mon1, int Mon2, int Mon3,
                                                                                        int Tue1, int Tue2, int Tue3,
                                                                                        int Wed1, int Wed2, int Wed3,
                                                                                        int Thu1, int Thu2, int Thu3,
                                                                                        int Fri1, int Fri2, int Fri3,
                                                                                        int Sat1, int Sat2, int Sat3,
                                                                                        int Hol1Time1, int Hol1Time2, int Hol1Time3,
                                                                                        int Hol2Time1, int Hol2Time2, int Hol2Time3,
                                                                                        int Hol3Time1, int Hol3Time2, int Hol3Time3)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }

        public override bool SetUserAuthorize(string idEmployee, string idTimeZone, int AuthorizeDoorId)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }

        public override bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData,
            int dwPassword, byte[] templateBytes, int versionFingerPrint)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.EE_INVALID_DEVICE_TYPE;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Probes the link without raising any event. In direct mode it asks for the device time
        /// and reports true only when BS_GetTime succeeds; the time itself is discarded. In mode 1
        /// the server performs the check.
        /// </summary>
        public override bool CheckConnection()
        {
            if (this._supremaMode == 1)
            {
                if (!_supremaServer.startServer)
                {
                    _supremaServer.startService();
                }

                return _supremaServer.checkConnect(this._ip);
            }
            
            Int32 supTime = 0;
            
            Int32 resVal = BSSDK.BS_GetTime(this._handle, ref supTime);

            if (resVal == BSSDK.BS_SUCCESS)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns an empty string.
        /// </summary>
        public override string ReadTag()
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return "";
            }
        }

        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool WriteTag(string tagNumber)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Only the server can read the system information; in direct mode the result is an empty
        /// string.
        /// </summary>
        public override string ReadSystemInfo()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.ReadSystemInfo(this._ip);
                }

                return "";
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return "";
            }
        }

        /// <summary>
        /// Only the server can read the configuration; in direct mode the result is an empty
        /// string.
        /// </summary>
        public override string ReadConfig()
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.ReadConfig(this._ip);
                }

                return "";
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return "";
            }
        }

        /// <summary>
        /// Network and server settings are forwarded only in mode 1; direct mode returns true
        /// without a device call.
        /// </summary>
        public override bool SetConfigurations(bool dhcp, bool useServer, bool syncTime, string ipAddress, string gateway, string subnetMask, string serverIP, string port)
        {
            try
            {
                if (this._supremaMode == 1)
                {
                    if (!_supremaServer.startServer)
                    {
                        _supremaServer.startService();
                    }

                    return _supremaServer.SetConfigurations(this._ip, dhcp, useServer, syncTime, ipAddress, gateway, subnetMask, serverIP, port);
                }

                return true;
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }

        public override bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4,
            string group5)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }

        public override bool deleteInbioMultiCard(string index, string group)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return true;
            }
        }
        /// <summary>
        /// Always reports EE_SET_PROPERTY_FAILED and returns false.
        /// </summary>
        public override bool SetPalm(int machineNumber, int dwEnrollNumber, int index, string template)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        public override bool InbioData(int type, string tableName, string data, string filter, string options, out string strResult)
        {
            // An out parameter must be assigned on every path, so it is set before the try whose
            // catch returns.
            strResult = "";
            try
            {
                throw new Exception();
            }
            catch (Exception e)
            {
                _lastError = LastError.EE_SET_PROPERTY_FAILED;
                _lastErrorString = GetStringFromLastError();
                this.ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(this._idDevice, this._name, this._ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SendInbioInformation()
        {
            return true;
        }

        /// <summary>
        /// Returns an empty string without a device call; path is not read.
        /// </summary>
        public override string ScreenShot(string path)
        {
            return "";
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SendTextLedPanel(int window, string text, string color, int font)
        {
            return true;
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SendStaticTextLedPanel(int window, string text, string color, int font, int width, int height)
        {
            return true;
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SendPictureLedPanel(int window, int width, int height, string picture)
        {
            return true;
        }
        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SupremaRemoveDoor()
        {
            return true;
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SupremaAddDoor(string doorName, int timeout, int relay, int doorPort, int doorSwitchType)
        {
            return true;
        }

        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SupremaAuthConfig(string authMode, bool useServerMatching, bool useFullAccess, int authTimeout)
        {
            return true;
        }

        
        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool SupremSystemConfig(int timezone, bool syncTime, bool useInterphone, bool keyEncrypted, bool useJobCode, bool useAlphanumericID, int cameraFrequency, bool secureTamper)
        {
            return true;
        }
        
        /// <summary>
        /// Returns true without a device call.
        /// </summary>
        public override bool ClearCountPeople()
        {
            return true;
        }

        #endregion

    }
}
