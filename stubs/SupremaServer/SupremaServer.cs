// STAND-IN for the program's SupremaServer, the server the BioEntry Plus readers connect to in server
// mode (supremaMode 1). It commands the stand-in readers of BSSDK by their IP address: each method does
// on that reader what the connector's direct-mode branch of the same job does, and returns what that
// branch returns; an IP with no reader gets that branch's failure value.
using System;
using System.Collections;
using System.Data;
using System.Text;
using System.Threading.Tasks;

namespace SupremaServer
{
    public class SupremaServer
    {

        #region Constants

        private const int NUMBER_OF_SCANS = 2;
        private const UInt16 ADMIN_LEVEL_USER = 0xF1;
        private const UInt16 ADMIN_LEVEL_ADMINISTRATOR = 0xF0;
        private const int PRIVILEGE_USER = 0;              // DeviceConnection.DevicesUserType.User
        private const int PRIVILEGE_ADMINISTRATOR = 2;     // DeviceConnection.DevicesUserType.Administrator

        #endregion

        public bool startServer { get; private set; }

        public void startService()
        {
            this.startServer = true;
        }

        private static T OnReader<T>(string ip, T failure, Func<BSSDK.Reader, T> job)
        {
            BSSDK.Reader reader = BSSDK.ReaderAt(ip);
            if (reader == null)
                return failure;

            lock (reader)
            {
                return job(reader);
            }
        }

        #region Connection

        public bool checkConnect(string ip)
        {
            return OnReader(ip, false, reader => true);
        }

        public bool Restart(string ip)
        {
            return OnReader(ip, false, reader =>
            {
                BSSDK.Restart(reader);
                return true;
            });
        }

        public string FirmwareVersion(string ip)
        {
            return OnReader(ip, String.Empty, reader => reader.FirmwareVersion);
        }

        public string ReadSystemInfo(string ip)
        {
            return OnReader(ip, String.Empty, reader => "ID=" + reader.DeviceID + ";Firmware=" + reader.FirmwareVersion);
        }

        public string ReadConfig(string ip)
        {
            return OnReader(ip, String.Empty, reader => reader.Configuration);
        }

        public bool SetConfigurations(string ip, bool dhcp, bool useServer, bool syncTime, string ipAddress, string gateway, string subnetMask, string serverIP, string port)
        {
            return OnReader(ip, false, reader =>
            {
                reader.Configuration = String.Format("DHCP={0};UseServer={1};SyncTime={2};IP={3};Gateway={4};SubnetMask={5};ServerIP={6};Port={7}",
                    dhcp, useServer, syncTime, ipAddress, gateway, subnetMask, serverIP, port);
                return true;
            });
        }

        public bool SetDeviceTime(string ip, int timeZoneGMT)
        {
            DateTime dtLocalDate = DateTime.Now;

            if (timeZoneGMT <= 12 && timeZoneGMT >= -12)
            {
                dtLocalDate = dtLocalDate.AddHours(timeZoneGMT);
            }

            return OnReader(ip, false, reader =>
            {
                reader.Time = (int)((dtLocalDate.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond);
                return true;
            });
        }

        #endregion

        #region Users

        public bool PerformSetUserInfo(string ip, int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber,
            int numberOfFingers, byte[] templates, int cardCustomID, int scheduleGroup)
        {
            BSSDK.BEUserHdr userHdr = new BSSDK.BEUserHdr();
            userHdr.fingerChecksum = new UInt16[NUMBER_OF_SCANS];
            userHdr.isDuress = new byte[NUMBER_OF_SCANS];
            userHdr.password = new byte[17];
            Encoding.Default.GetBytes(password.ToString()).CopyTo(userHdr.password, 0);
            userHdr.version = 0x13;
            userHdr.cardVersion = 0x13;
            userHdr.cardFlag = 0x01;
            userHdr.userID = (UInt32)enrollNumber;
            userHdr.numOfFinger = (UInt16)Math.Min(numberOfFingers, NUMBER_OF_SCANS);
            userHdr.securityLevel = 260;
            userHdr.adminLevel = privilege == PRIVILEGE_USER ? ADMIN_LEVEL_USER : ADMIN_LEVEL_ADMINISTRATOR;
            userHdr.accessGroupMask = 0xffffff00 + (UInt32)scheduleGroup;
            userHdr.cardID = RFIDCardnumber;
            userHdr.cardCustomID = (byte)cardCustomID;
            userHdr.disabled = (byte)(enabled ? 0x00 : 0x01);

            return OnReader(ip, false, reader =>
            {
                reader.Enroll(userHdr, templates);
                return true;
            });
        }

        public DataTable BuildAllUserInfoTable(string ip, bool getFingerPrints)
        {
            return OnReader<DataTable>(ip, null, reader =>
            {
                DataTable dataTableUsers = AccessUtils.AccessUtils.GenerateUserInformationTable();
                foreach (BSSDK.BEUserHdr userHdr in reader.Users.Values)
                {
                    AddUserRow(dataTableUsers, reader, userHdr, Encoding.UTF8.GetString(userHdr.password).Replace("\0", String.Empty));
                }
                return dataTableUsers;
            });
        }

        public DataTable ReadUser(string ip, UInt32 ID)
        {
            DataTable dataTableUsers = OnReader<DataTable>(ip, null, reader =>
            {
                if (!reader.Users.ContainsKey(ID))
                    return null;

                DataTable dataTable = AccessUtils.AccessUtils.GenerateUserInformationTable();
                AddUserRow(dataTable, reader, reader.Users[ID], String.Empty);
                return dataTable;
            });

            if (dataTableUsers == null)
            {
                throw new Exception("User " + ID + " not found on the device " + ip);
            }

            return dataTableUsers;
        }

        private static void AddUserRow(DataTable dataTableUsers, BSSDK.Reader reader, BSSDK.BEUserHdr userHdr, string password)
        {
            int privilege = userHdr.adminLevel == ADMIN_LEVEL_ADMINISTRATOR ? PRIVILEGE_ADMINISTRATOR : PRIVILEGE_USER;
            int fingerSize = BSSDK.TEMPLATE_SIZE * NUMBER_OF_SCANS;
            byte[] templates = reader.Templates[userHdr.userID];
            DataTable dataTableUserTemplates = AccessUtils.AccessUtils.GenerateFingerTable();

            for (int tmpIndex = 0; tmpIndex < userHdr.numOfFinger; tmpIndex++)
            {
                byte[] template = new byte[fingerSize];
                Buffer.BlockCopy(templates, tmpIndex * fingerSize, template, 0, Math.Max(0, Math.Min(fingerSize, templates.Length - tmpIndex * fingerSize)));
                dataTableUserTemplates.Rows.Add(tmpIndex, String.Empty, fingerSize, template);
            }

            dataTableUsers.Rows.Add(userHdr.userID, String.Empty, password, privilege, userHdr.disabled == 0, userHdr.cardID.ToString(),
                dataTableUserTemplates, true, (int)userHdr.cardCustomID, new DataTable(), new DataTable());
        }

        public bool DeleteEnrollData(string ip, int dwEnrollnumber, int dwBackupNumber)
        {
            return OnReader(ip, false, reader =>
            {
                reader.Users.Remove((UInt32)dwEnrollnumber);
                reader.Templates.Remove((UInt32)dwEnrollnumber);
                return true;
            });
        }

        public bool SetUserGroup(string ip, int enrollNumber, string idGroup, int userGroup)
        {
            return OnReader(ip, false, reader =>
            {
                if (!reader.Users.ContainsKey((UInt32)enrollNumber))
                    return false;

                BSSDK.BEUserHdr userHdr = reader.Users[(UInt32)enrollNumber];
                userHdr.accessGroupMask = 0xffffff00 + (UInt32)userGroup;
                reader.Users[(UInt32)enrollNumber] = userHdr;
                return true;
            });
        }

        public bool ClearAllData(string ip)
        {
            return OnReader(ip, false, reader =>
            {
                reader.Log.Clear();
                reader.Users.Clear();
                reader.Templates.Clear();
                return true;
            });
        }

        #endregion

        #region Log

        public DataTable GetGeneralLogData(string ip, int addHoursInDaylightSavings)
        {
            return OnReader<DataTable>(ip, null, reader =>
            {
                DataTable dataTableGeneralLog = AccessUtils.AccessUtils.GenerateGeneralLogTable();
                foreach (BSSDK.BSLogRecord recordLog in reader.Log)
                {
                    if (recordLog.userID == 0 || recordLog.userID >= 0x7FFFFFFF || recordLog.eventTime == -1)
                        continue;

                    DateTime logDateTime = new DateTime(1970, 1, 1).AddSeconds(recordLog.eventTime);
                    if (addHoursInDaylightSavings != 0 && TimeZoneInfo.Local.IsDaylightSavingTime(logDateTime))
                    {
                        logDateTime = logDateTime.AddHours(addHoursInDaylightSavings);
                    }

                    dataTableGeneralLog.Rows.Add(recordLog.userID.ToString(), 0, 0, 0, logDateTime, "-1", (int)recordLog.tnaEvent);
                }
                return dataTableGeneralLog;
            });
        }

        public bool ClearLog(string ip)
        {
            return OnReader(ip, false, reader =>
            {
                reader.Log.Clear();
                return true;
            });
        }

        #endregion

        #region Access

        public bool UnlockDoor(string ip, int delay, int doorNumber)
        {
            return OnReader(ip, false, reader =>
            {
                if (delay > 0)
                {
                    reader.DoorLocked = false;
                    Task.Delay(delay).ContinueWith(t =>
                    {
                        lock (reader)
                        {
                            reader.DoorLocked = true;
                        }
                    });
                }
                return true;
            });
        }

        public bool SetTZInfo(string ip, int timeZoneNumber, Hashtable weekTimeZone, UInt32 serialNumber)
        {
            BSSDK.BSTimeScheduleEx timeSchedule = new BSSDK.BSTimeScheduleEx();
            timeSchedule.scheduleID = timeZoneNumber;
            timeSchedule.timeCode = new BSSDK.BSTimeCodeEx[9];

            for (int i = 0; i < 9; ++i)
            {
                timeSchedule.timeCode[i].codeElement = new BSSDK.BSTimeCodeElemEx[5];
            }

            foreach (DayOfWeek key in weekTimeZone.Keys)
            {
                AccessUtils.DayScheduleBlockCollection dayScheduleBlocks = (AccessUtils.DayScheduleBlockCollection)weekTimeZone[key];
                if (dayScheduleBlocks.Count > 5)
                    return false;

                for (int i = 0; i < dayScheduleBlocks.Count; i++)
                {
                    timeSchedule.timeCode[(int)key].codeElement[i].startTime = (UInt16)(dayScheduleBlocks[i].StartHour.Hour * 60 + dayScheduleBlocks[i].StartHour.Minute);
                    timeSchedule.timeCode[(int)key].codeElement[i].endTime = (UInt16)(dayScheduleBlocks[i].StopHour.Hour * 60 + dayScheduleBlocks[i].StopHour.Minute);
                }
            }

            bool added = OnReader(ip, false, reader =>
            {
                reader.Schedules[timeZoneNumber] = timeSchedule;
                return true;
            });

            return added && this.SetGroupTZ(ip, timeZoneNumber, new ArrayList { timeZoneNumber }, serialNumber);
        }

        public bool SetGroupTZ(string ip, int groupId, ArrayList timeZoneIds, UInt32 serialNumber)
        {
            if (timeZoneIds.Count > 32)
                return false;

            BSSDK.BSAccessGroupEx accessGroup = new BSSDK.BSAccessGroupEx();
            accessGroup.groupID = groupId;
            accessGroup.numOfReader = 1;
            accessGroup.readerID = new UInt32[32];
            accessGroup.readerID[0] = serialNumber;
            accessGroup.scheduleID = new Int32[32];
            timeZoneIds.CopyTo(accessGroup.scheduleID);

            return OnReader(ip, false, reader =>
            {
                reader.AccessGroups[groupId] = accessGroup;
                return true;
            });
        }

        #endregion

        #region Card and finger

        public string ReadCard(string ip)
        {
            return OnReader(ip, "-1", reader =>
            {
                UInt32 cardID;
                Int32 cardCustomID;
                return reader.TakeCard(out cardID, out cardCustomID) ? cardID + ";" + cardCustomID : "-1";
            });
        }

        public byte[] StartEnroll(string ip, int userId, int fingerID)
        {
            return OnReader<byte[]>(ip, null, reader =>
            {
                byte[] templateFinal = new byte[BSSDK.TEMPLATE_SIZE * NUMBER_OF_SCANS];
                for (int i = 0; i < NUMBER_OF_SCANS; ++i)
                {
                    byte[] scan = reader.TakeScan();
                    if (scan == null)
                        return null;
                    Buffer.BlockCopy(scan, 0, templateFinal, i * BSSDK.TEMPLATE_SIZE, BSSDK.TEMPLATE_SIZE);
                }
                return templateFinal;
            });
        }

        #endregion

    }
}
