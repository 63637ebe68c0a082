// STAND-IN for Suprema's BioStar SDK (BSSDK, the wrapper over the native BS_SDK library) and the
// BioEntry Plus readers behind it. Neither the library nor a reader exists here: each reader is kept in
// memory, reached by the IP address it answers on, and each call does on it what it asks (users and
// their templates, the record log and its cache, the clock, schedules, access groups, the relay, the
// card and the finger held to it, its firmware). Only the members the connector calls, plus what a test
// or the example needs to act as the person at the reader: PlugIn, Punch, HoldCard, PlaceFinger.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SupremaServer
{
    public static class BSSDK
    {

        #region Constants

        public const Int32 BS_SUCCESS = 0;
        public const Int32 BS_ERR_NOT_FOUND = -1;   // no such user, schedule or access group
        public const Int32 BS_ERR_SOCKET = -2;      // no reader at the address, or the socket is not open
        public const Int32 BS_ERR_TIMEOUT = -3;     // nothing held to the reader: no card, no finger

        public const Int32 TEMPLATE_SIZE = 384;
        public const Int32 TEMPLATES_PER_FINGER = 2;
        public const Int32 LOG_CACHE_SIZE = 128;
        public const Int32 MAX_READ_LOG = 8192;     // records one BS_ReadLog or BS_ReadNextLog gives at most

        #endregion

        #region Structs

        [StructLayout(LayoutKind.Sequential)]
        public struct BEUserHdr
        {
            public Int32 version;
            public UInt32 userID;
            public UInt32 cardID;
            public byte cardCustomID;
            public byte cardFlag;
            public byte cardVersion;
            public byte disabled;
            public byte opMode;
            public byte dualMode;
            public UInt16 adminLevel;
            public UInt16 securityLevel;
            public UInt32 accessGroupMask;
            public UInt16 numOfFinger;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public UInt16[] fingerChecksum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] isDuress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public byte[] password;
        }

        // The header buffer BS_EnrollUserBEPlus takes: room for a BEUserHdr.
        [StructLayout(LayoutKind.Sequential)]
        public struct BSUserHdrEx
        {
            public BEUserHdr header;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSLogRecord
        {
            public byte eventType;
            public byte subEvent;
            public byte tnaEvent;
            public Int32 eventTime;
            public UInt32 userID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSTimeCodeElemEx
        {
            public UInt16 startTime;
            public UInt16 endTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSTimeCodeEx
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public BSTimeCodeElemEx[] codeElement;
        }

        // timeCode: Sunday to Saturday, then two holiday codes.
        [StructLayout(LayoutKind.Sequential)]
        public struct BSTimeScheduleEx
        {
            public Int32 scheduleID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] name;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
            public BSTimeCodeEx[] timeCode;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public Int32[] holiday;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public Int32[] reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSAccessGroupEx
        {
            public Int32 groupID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] name;
            public Int32 numOfReader;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public UInt32[] readerID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public Int32[] scheduleID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public Int32[] reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BSSysInfoConfig
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] firmwareVersion;
        }

        #endregion

        #region Reader

        /// <summary>
        /// One BioEntry Plus: what it stores, and what the person at it does.
        /// </summary>
        public class Reader
        {
            private Int32 _clockOffset;
            private UInt32? _cardID;
            private Int32 _cardCustomID;
            private readonly Queue<byte[]> _fingers = new Queue<byte[]>();

            internal Int32 NextLog;

            internal Reader(string ip)
            {
                this.Ip = ip;
                this.FirmwareVersion = "1.0";
                this.Configuration = "IP=" + ip;
                this.DoorLocked = true;
                this.Users = new SortedDictionary<UInt32, BEUserHdr>();
                this.Templates = new Dictionary<UInt32, byte[]>();
                this.Log = new List<BSLogRecord>();
                this.LogCache = new List<BSLogRecord>();
                this.Schedules = new Dictionary<Int32, BSTimeScheduleEx>();
                this.AccessGroups = new Dictionary<Int32, BSAccessGroupEx>();
            }

            public string Ip { get; private set; }
            public UInt32 DeviceID { get; internal set; }
            public string FirmwareVersion { get; set; }
            public string Configuration { get; internal set; }
            public bool DoorLocked { get; internal set; }
            public int Restarts { get; internal set; }
            public SortedDictionary<UInt32, BEUserHdr> Users { get; private set; }
            public Dictionary<UInt32, byte[]> Templates { get; private set; }
            public List<BSLogRecord> Log { get; private set; }
            public List<BSLogRecord> LogCache { get; private set; }
            public Dictionary<Int32, BSTimeScheduleEx> Schedules { get; private set; }
            public Dictionary<Int32, BSAccessGroupEx> AccessGroups { get; private set; }

            // The clock, in seconds since 1970, running on from where it was last set.
            public Int32 Time
            {
                get { return (Int32)DateTimeOffset.UtcNow.ToUnixTimeSeconds() + this._clockOffset; }
                internal set { this._clockOffset = value - (Int32)DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
            }

            public void Punch(UInt32 userID, byte eventType, byte tnaEvent)
            {
                lock (this)
                {
                    BSLogRecord record = new BSLogRecord();
                    record.userID = userID;
                    record.eventType = eventType;
                    record.tnaEvent = tnaEvent;
                    record.eventTime = this.Time;
                    this.Log.Add(record);
                    this.LogCache.Add(record);
                    if (this.LogCache.Count > LOG_CACHE_SIZE)
                        this.LogCache.RemoveAt(0);
                }
            }

            public void HoldCard(UInt32 cardID, Int32 cardCustomID)
            {
                lock (this)
                {
                    this._cardID = cardID;
                    this._cardCustomID = cardCustomID;
                }
            }

            // One scan of the finger on the sensor; enrolling takes one scan for each template.
            public void PlaceFinger(byte[] template)
            {
                lock (this)
                {
                    this._fingers.Enqueue(template);
                }
            }

            internal bool TakeCard(out UInt32 cardID, out Int32 cardCustomID)
            {
                cardID = this._cardID.GetValueOrDefault();
                cardCustomID = this._cardCustomID;
                bool held = this._cardID.HasValue;
                this._cardID = null;
                return held;
            }

            internal byte[] TakeScan()
            {
                return this._fingers.Count == 0 ? null : this._fingers.Dequeue();
            }

            internal void Enroll(BEUserHdr userHdr, byte[] templateData)
            {
                byte[] templates = new byte[Math.Min(userHdr.numOfFinger * TEMPLATES_PER_FINGER * TEMPLATE_SIZE, templateData.Length)];
                Buffer.BlockCopy(templateData, 0, templates, 0, templates.Length);
                this.Users[userHdr.userID] = userHdr;
                this.Templates[userHdr.userID] = templates;
            }
        }

        private static readonly Dictionary<string, Reader> _readers = new Dictionary<string, Reader>();
        private static readonly Dictionary<Int32, Reader> _handles = new Dictionary<Int32, Reader>();
        private static Int32 _lastHandle;

        // Plugs a new reader in at the address, in place of any reader that answered there.
        public static Reader PlugIn(string ip)
        {
            lock (_readers)
            {
                Reader old = ReaderAt(ip);
                if (old != null)
                    CloseSockets(old);
                return _readers[ip] = new Reader(ip);
            }
        }

        internal static Reader ReaderAt(string ip)
        {
            lock (_readers)
            {
                Reader reader;
                _readers.TryGetValue(ip, out reader);
                return reader;
            }
        }

        // The reader starts again: the sockets open on it are closed.
        internal static void Restart(Reader reader)
        {
            CloseSockets(reader);
            reader.Restarts++;
        }

        private static void CloseSockets(Reader reader)
        {
            lock (_readers)
            {
                foreach (Int32 handle in new List<Int32>(_handles.Keys))
                {
                    if (_handles[handle] == reader)
                        _handles.Remove(handle);
                }
            }
        }

        private static Int32 OnHandle(Int32 handle, Func<Reader, Int32> call)
        {
            Reader reader;
            lock (_readers)
            {
                _handles.TryGetValue(handle, out reader);
            }

            if (reader == null)
                return BS_ERR_SOCKET;

            lock (reader)
            {
                return call(reader);
            }
        }

        private static void Write<T>(IntPtr target, IList<T> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                Marshal.StructureToPtr(items[i], target + i * Marshal.SizeOf<T>(), false);
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// In this stub the method only returns BS_SUCCESS and does nothing, whereas the real
        /// BS_InitSDK sets up the SDK library, which has to happen before the other calls.
        /// </summary>
        public static Int32 BS_InitSDK()
        {
            return BS_SUCCESS;
        }

        /// <summary>
        /// The port is ignored here: any port opens a socket to the reader plugged in at ipAddr.
        /// The real call connects over TCP to that address and port, and fails when nothing listens
        /// there.
        /// </summary>
        public static Int32 BS_OpenSocket(string ipAddr, Int32 port, ref Int32 handle)
        {
            Reader reader = ReaderAt(ipAddr);
            if (reader == null)
                return BS_ERR_SOCKET;

            lock (_readers)
            {
                handle = ++_lastHandle;
                _handles[handle] = reader;
            }
            return BS_SUCCESS;
        }

        public static Int32 BS_CloseSocket(Int32 handle)
        {
            lock (_readers)
            {
                return _handles.Remove(handle) ? BS_SUCCESS : BS_ERR_SOCKET;
            }
        }

        /// <summary>
        /// deviceType is ignored in this stub. The real SDK uses it to know which device model the
        /// handle talks to.
        /// </summary>
        public static Int32 BS_SetDeviceID(Int32 handle, UInt32 deviceID, Int32 deviceType)
        {
            return OnHandle(handle, reader =>
            {
                reader.DeviceID = deviceID;
                return BS_SUCCESS;
            });
        }

        // The stand-in answers at once: the timeout only needs an open socket.
        public static Int32 BS_SetDefaultTimeout(Int32 handle, Int32 timeout)
        {
            return OnHandle(handle, reader => BS_SUCCESS);
        }

        public static Int32 BS_Reset(Int32 handle)
        {
            return OnHandle(handle, reader =>
            {
                Restart(reader);
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_ReadSysInfoConfig(Int32 handle, IntPtr sysInfoConfig)
        {
            return OnHandle(handle, reader =>
            {
                BSSysInfoConfig config = new BSSysInfoConfig();
                config.firmwareVersion = new byte[32];
                Encoding.ASCII.GetBytes(reader.FirmwareVersion).CopyTo(config.firmwareVersion, 0);
                Marshal.StructureToPtr(config, sysInfoConfig, false);
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_SetTime(Int32 handle, Int32 timeVal)
        {
            return OnHandle(handle, reader =>
            {
                reader.Time = timeVal;
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_GetTime(Int32 handle, ref Int32 timeVal)
        {
            Int32 time = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                time = reader.Time;
                return BS_SUCCESS;
            });
            timeVal = time;
            return result;
        }

        #endregion

        #region Users

        public static Int32 BS_GetUserDBInfo(Int32 handle, ref Int32 numOfUser, ref Int32 numOfTemplate)
        {
            Int32 users = 0;
            Int32 templates = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                users = reader.Users.Count;
                foreach (BEUserHdr userHdr in reader.Users.Values)
                    templates += userHdr.numOfFinger * TEMPLATES_PER_FINGER;
                return BS_SUCCESS;
            });
            numOfUser = users;
            numOfTemplate = templates;
            return result;
        }

        // Writes the headers of at most numOfUser users, in the order of their IDs.
        public static Int32 BS_GetAllUserInfoBEPlus(Int32 handle, IntPtr userHdr, ref Int32 numOfUser)
        {
            Int32 room = numOfUser;
            Int32 written = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                List<BEUserHdr> users = new List<BEUserHdr>(reader.Users.Values);
                written = Math.Min(room, users.Count);
                Write(userHdr, users.GetRange(0, written));
                return written == 0 ? BS_ERR_NOT_FOUND : BS_SUCCESS;
            });
            numOfUser = written;
            return result;
        }

        public static Int32 BS_GetUserBEPlus(Int32 handle, UInt32 userID, IntPtr userHdr, byte[] templateData)
        {
            return OnHandle(handle, reader =>
            {
                if (!reader.Users.ContainsKey(userID))
                    return BS_ERR_NOT_FOUND;

                Marshal.StructureToPtr(reader.Users[userID], userHdr, false);
                byte[] templates = reader.Templates[userID];
                Buffer.BlockCopy(templates, 0, templateData, 0, Math.Min(templates.Length, templateData.Length));
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_EnrollUserBEPlus(Int32 handle, IntPtr userHdr, byte[] templateData)
        {
            BEUserHdr header = Marshal.PtrToStructure<BEUserHdr>(userHdr);
            return OnHandle(handle, reader =>
            {
                reader.Enroll(header, templateData);
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_DeleteUser(Int32 handle, UInt32 userID)
        {
            return OnHandle(handle, reader =>
            {
                reader.Templates.Remove(userID);
                return reader.Users.Remove(userID) ? BS_SUCCESS : BS_ERR_NOT_FOUND;
            });
        }

        public static Int32 BS_DeleteAllUser(Int32 handle)
        {
            return OnHandle(handle, reader =>
            {
                reader.Users.Clear();
                reader.Templates.Clear();
                return BS_SUCCESS;
            });
        }

        #endregion

        #region Log

        public static Int32 BS_GetLogCount(Int32 handle, ref Int32 numOfLog)
        {
            Int32 count = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                count = reader.Log.Count;
                return BS_SUCCESS;
            });
            numOfLog = count;
            return result;
        }

        // The connector reads the whole log (startTime and endTime 0): from the first record here, and
        // on from where the last read stopped in BS_ReadNextLog.
        public static Int32 BS_ReadLog(Int32 handle, Int32 startTime, Int32 endTime, ref Int32 numOfLog, IntPtr logRecord)
        {
            return ReadLog(handle, false, ref numOfLog, logRecord);
        }

        public static Int32 BS_ReadNextLog(Int32 handle, Int32 startTime, Int32 endTime, ref Int32 numOfLog, IntPtr logRecord)
        {
            return ReadLog(handle, true, ref numOfLog, logRecord);
        }

        private static Int32 ReadLog(Int32 handle, bool next, ref Int32 numOfLog, IntPtr logRecord)
        {
            Int32 count = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                Int32 first = next ? reader.NextLog : 0;
                count = Math.Min(MAX_READ_LOG, reader.Log.Count - first);
                Write(logRecord, reader.Log.GetRange(first, count));
                reader.NextLog = first + count;
                return BS_SUCCESS;
            });
            numOfLog = count;
            return result;
        }

        // numOfLog 0 deletes the whole log, else its oldest numOfLog records.
        public static Int32 BS_DeleteLog(Int32 handle, Int32 numOfLog, ref Int32 numOfDeletedLog)
        {
            Int32 deleted = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                deleted = numOfLog == 0 ? reader.Log.Count : Math.Min(numOfLog, reader.Log.Count);
                reader.Log.RemoveRange(0, deleted);
                return BS_SUCCESS;
            });
            numOfDeletedLog = deleted;
            return result;
        }

        // The records made since the cache was last read or cleared, LOG_CACHE_SIZE at most; reading empties it.
        public static Int32 BS_ReadLogCache(Int32 handle, ref Int32 numOfLog, IntPtr logRecord)
        {
            Int32 count = 0;
            Int32 result = OnHandle(handle, reader =>
            {
                count = reader.LogCache.Count;
                Write(logRecord, reader.LogCache);
                reader.LogCache.Clear();
                return BS_SUCCESS;
            });
            numOfLog = count;
            return result;
        }

        public static Int32 BS_ClearLogCache(Int32 handle)
        {
            return OnHandle(handle, reader =>
            {
                reader.LogCache.Clear();
                return BS_SUCCESS;
            });
        }

        #endregion

        #region Access

        // locked false opens the door, true locks it again.
        public static Int32 BS_RelayControlEx(Int32 handle, Int32 deviceIndex, Int32 relayIndex, bool locked)
        {
            return OnHandle(handle, reader =>
            {
                reader.DoorLocked = locked;
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_AddTimeScheduleEx(Int32 handle, IntPtr schedule)
        {
            BSTimeScheduleEx timeSchedule = Marshal.PtrToStructure<BSTimeScheduleEx>(schedule);
            return OnHandle(handle, reader =>
            {
                reader.Schedules[timeSchedule.scheduleID] = timeSchedule;
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_DeleteTimeScheduleEx(Int32 handle, Int32 scheduleID)
        {
            return OnHandle(handle, reader => reader.Schedules.Remove(scheduleID) ? BS_SUCCESS : BS_ERR_NOT_FOUND);
        }

        public static Int32 BS_AddAccessGroupEx(Int32 handle, IntPtr group)
        {
            BSAccessGroupEx accessGroup = Marshal.PtrToStructure<BSAccessGroupEx>(group);
            return OnHandle(handle, reader =>
            {
                reader.AccessGroups[accessGroup.groupID] = accessGroup;
                return BS_SUCCESS;
            });
        }

        public static Int32 BS_DeleteAccessGroupEx(Int32 handle, Int32 groupID)
        {
            return OnHandle(handle, reader => reader.AccessGroups.Remove(groupID) ? BS_SUCCESS : BS_ERR_NOT_FOUND);
        }

        #endregion

        #region Card and finger

        /// <summary>
        /// This stub does not wait: without a held card it returns BS_ERR_TIMEOUT at once, whereas
        /// the real call waits for a card until the timeout runs out.
        /// </summary>
        public static Int32 BS_ReadCardIDEx(Int32 handle, ref UInt32 cardID, ref Int32 customID)
        {
            UInt32 card = 0;
            Int32 custom = 0;
            Int32 result = OnHandle(handle, reader => reader.TakeCard(out card, out custom) ? BS_SUCCESS : BS_ERR_TIMEOUT);
            cardID = card;
            customID = custom;
            return result;
        }

        /// <summary>
        /// Likewise returns BS_ERR_TIMEOUT at once when no scan is queued, whereas the real call
        /// waits for a finger on the sensor until the timeout runs out.
        /// </summary>
        public static Int32 BS_ScanTemplate(Int32 handle, byte[] templateData)
        {
            return OnHandle(handle, reader =>
            {
                byte[] scan = reader.TakeScan();
                if (scan == null)
                    return BS_ERR_TIMEOUT;

                Buffer.BlockCopy(scan, 0, templateData, 0, Math.Min(scan.Length, templateData.Length));
                return BS_SUCCESS;
            });
        }

        #endregion

    }
}
