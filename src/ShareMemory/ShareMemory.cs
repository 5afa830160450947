/*
 * Pairs a named Windows file mapping with two private MSMQ queues that share its name. Init opens
 * the mapping, or creates one of up to 8 MB backed by the paging file, and maps it. It also
 * prepares the queues Private$\<name>Notify and Private$\<name>Message. Init must run before the
 * other members, which rely on the m_ok flag and queue paths it sets. Structures are copied in and
 * out of the view under a caller-supplied mutex, which CreateMutex can open or create. Queue
 * messages carry stringJson packets as byte arrays, decoded by ReadByteArrayBody and checked
 * against SmartHomeChannel.SHFLAG.
 */
using System;
using System.IO;
using System.Text;
using System.Messaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.AccessControl;
using HomeLibrary.Json;

namespace HomeLibrary.ShareMemory
{
    public class ShareMemory
    {

        private const int ERROR_ALREADY_EXISTS = 183;
        /// <summary>
        /// Win32 access and protection values. Init opens with FILE_MAP_ALL_ACCESS, creates with
        /// PAGE_READWRITE and maps with FILE_MAP_WRITE.
        /// </summary>
        private const int FILE_MAP_COPY = 0x0001 ;
        private const int FILE_MAP_WRITE = 0x0002;
        private const int FILE_MAP_READ = 0x0004;
        private const int FILE_MAP_ALL_ACCESS = 0x0006;

        private const int PAGE_READONLY = 0x02;
        private const int PAGE_READWRITE = 0x04;
        private const int PAGE_WRITECOPY = 0x08;
        private const int PAGE_EXECUTE = 0x10;
        private const int PAGE_EXECUTE_READ = 0x20;
        private const int PAGE_EXECUTE_READWRITE = 0x40;

        private const int SEC_COMMIT = 0x8000000;
        private const int SEC_IMAGE = 0x1000000;
        private const int SEC_NOCACHE = 0x10000000;
        private const int SEC_RESERVE = 0x4000000;


        /// <summary>
        /// Passed as the file handle to CreateFileMapping so the mapping is backed by the system
        /// paging file instead of a file on disk.
        /// </summary>
        private const int INVALID_HANDLE_VALUE = -1;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, IntPtr lParam);


        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFileMapping
        (
        int hFile,
        IntPtr lpAttributes,
        uint flProtect, uint dwMaxSizeHi,
        uint dwMaxSizeLow,
        string lpName);


        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenFileMapping(int dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);


        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMapping, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool UnmapViewOfFile(IntPtr pvBaseAddress);

        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32")]
        public static extern int GetLastError();

        //定义共享内存对象读写所需的变量
        IntPtr m_hSharedMemoryFile = IntPtr.Zero;
        /// <summary>
        /// Base address of the mapped view; every structure read and write starts here.
        /// </summary>
        public IntPtr m_pwData = IntPtr.Zero;
        /// <summary>
        /// Full queue paths set by Init; the queue methods check that the queue exists using these
        /// paths, so before Init they are empty strings.
        /// </summary>
        public string mqnotifyfn="";
        public string mqmessagefn ="";

        //共享内存对象大小
        private Int64 m_MemSize;
        //同一时刻管理一个共享内存对象的互斥对象
        private System.Threading.Mutex mutex;
        //对象是否创建或打开成功
        public bool m_ok;


        /// <summary>
        /// Each add or get call replaces these with a fresh MessageQueue, so a reference kept from
        /// an earlier call may point to an instance no longer used here.
        /// </summary>
        public MessageQueue MQNotify;  //System.Messaging.MessageQueue
        public MessageQueue MQMessage; //System.Messaging.MessageQueue

        public int MaxCount;
        public int MAXITEMS
        {
            get
            {
                return MaxCount;
            }
            set
            {
                // Values outside 10 to 1000 are ignored and MaxCount keeps its previous value,
                // which starts at 0; for example, setting 5 leaves it unchanged.
                if (value >= 10 && value <= 1000)
                {
                    MaxCount = value;
                }
            }
        }
        //构造函数/////////////////////System.Threading.Mutex
        public ShareMemory(System.Threading.Mutex mutex)
        {
            // Every structure read and write waits on this mutex, which is shared with the other
            // users of the same mapping.
            this.mutex = mutex;
        }

        ~ShareMemory()
        {
            // Close does nothing when m_ok is already false, so running it after an explicit Close
            // has no further effect.
            Close();
        }

        //打开或创建共享内存
        public int Init(string strName,long longSize)
        {
           
                
                // A size that is not positive, or larger than 8 MB, falls back to 8 * 1024 * 1024
                // = 8388608 bytes. So 0 and 10000000 both become 8388608, while 4096 is kept.
                if (longSize <= 0 || longSize > (8 * 1024 * 1024))
                    longSize = 8 * 1024 * 1024;
                m_MemSize = longSize;
                mqnotifyfn = @".\Private$\" + strName + "Notify";
                // A new queue gives the Administrators group full control. An existing queue is
                // opened and purged, so messages left from an earlier run are lost.
                if(!MessageQueue.Exists(mqnotifyfn))
                {
                    MQNotify = MessageQueue.Create(mqnotifyfn);
                     MQNotify.SetPermissions("Administrators", MessageQueueAccessRights.FullControl);
                }

                else
                {
                    MQNotify = new MessageQueue(mqnotifyfn);
                   
                    MQNotify.Purge();
                }
                MQNotify.Label = mqnotifyfn;
                MQNotify.Formatter = new BinaryMessageFormatter();
                mqmessagefn = @".\Private$\" + strName + "Message";
                if (!MessageQueue.Exists(mqmessagefn))
                {
                    MQMessage = MessageQueue.Create(mqmessagefn);
                    MQMessage.SetPermissions("Administrators", MessageQueueAccessRights.FullControl); 
                }

                else
                {
                    MQMessage = new MessageQueue(mqmessagefn);
                    MQMessage.Purge();
                }
                MQMessage.Formatter = new BinaryMessageFormatter();
                MQMessage.Label = mqmessagefn;
                // An empty name still leaves both queues set up, named just Notify and Message,
                // and returns 3 with no mapping.
                if (strName.Length > 0)
                {


                    //在该类中，我们直接使用WIN32API调用CreateFileMapping函数来创建我们需要的文件映射对象，其代码如下：
                    //打开文件映射
                    m_hSharedMemoryFile = OpenFileMapping(FILE_MAP_ALL_ACCESS, false, strName);

                    // A failed open means no mapping of that name exists, so one of longSize bytes
                    // is created. If another process created it first, that mapping's size applies
                    // instead of longSize.
                    if (m_hSharedMemoryFile == IntPtr.Zero)
                        //创建文件映射对象
                        m_hSharedMemoryFile = CreateFileMapping(INVALID_HANDLE_VALUE,
                               IntPtr.Zero, PAGE_READWRITE, 0, (uint)longSize, strName);

                    //如果创建文件映射对象失败，则返回1
                    if (m_hSharedMemoryFile == IntPtr.Zero)
                        return 1;
                    //将文件映射对象映射到进程的地址空间
                    m_pwData = MapViewOfFile(m_hSharedMemoryFile,
                                       FILE_MAP_WRITE, 0, 0, 0);
                    //如果映射失败，则文件映射对象被关闭，返回2.
                    if (m_pwData == IntPtr.Zero)
                    {
                        m_ok = false;
                        CloseHandle(m_hSharedMemoryFile);
                        return 2;
                    }

                    //对象创建成功，返回0
                    m_ok = true;
                    return 0;
                }


                return 3;
         
        }

        //关闭共享内存对象
        public void Close()
        {
            // Clearing m_ok before releasing stops the finalizer or a second call from unmapping
            // and closing the same handles again.
            if (m_ok)
            {
                m_ok = false;
                UnmapViewOfFile(m_pwData);
                CloseHandle(m_hSharedMemoryFile);
            }
        }



        //删除Notify消息队列
        public void DeleteNotifyMQ()
        {
            // Deletes the queue itself, not only its messages; afterwards AddNotify returns false
            // and GetNotify returns null.
            if (MessageQueue.Exists(mqnotifyfn))
            {
                MessageQueue.Delete(mqnotifyfn);
            }
        }
        //删除Message消息队列
        public void DeleteMessageMQ()
        {
            if (MessageQueue.Exists(mqmessagefn))
            {
                MessageQueue.Delete(mqmessagefn);
            }
        }


        //写入非列表结构型的共享内存数据(如：状态数据)
        public void ObjectToShareMemory(Object struncture)
        {
            if (m_ok)
            {
                // WaitOne blocks with no timeout until the mutex is free; the finally block
                // releases it even if marshalling throws.
                mutex.WaitOne();
                try
                {
                    // Copies the structure's fields to the start of the view. The true argument
                    // first frees unmanaged memory referenced by the old contents, which are read
                    // as this same type.
                    Marshal.StructureToPtr(struncture, m_pwData, true);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        //读出非列表结构型的共享内存数据(如：状态数据)
        public Object ShareMemoryToObject(Object struncture)
        {
            // Returns null without touching the mutex when Init has not succeeded or Close has
            // already run.
            if (m_ok)
            {
                mutex.WaitOne();
                try
                {
                    // The argument only supplies the type; a new object of that type is built from
                    // the view's bytes and returned.
                    return Marshal.PtrToStructure(m_pwData, struncture.GetType());
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            return null;
        }

        //添加信息到消息队列////////////////////////////////////////////

        //添加字节型信息到消息队列////////////////////////////////////////////
        public bool AddMessage(byte[] msg)
        {
            if (!MessageQueue.Exists(mqmessagefn))
                return false;
            // Each call creates a new queue instance with the binary formatter, which serializes
            // the byte array into the message body that ReadByteArrayBody parses on the receiving
            // side.
            MQMessage = new MessageQueue(mqmessagefn);
            Message M = new Message();

            MQMessage.Formatter = new BinaryMessageFormatter();
            MQMessage.Formatter.Write(M, msg);
            MQMessage.Send(M);

            return true;
        }
        //添加字节型信息到消息队列////////////////////////////////////////////
        public bool AddMessage(stringJson msg)
        {
            if (msg == null)
                return false;
            // Sends the packet built by GetBytes, so its flag must equal SmartHomeChannel.SHFLAG
            // for GetMessage to decode it.
            return AddMessage(msg.GetBytes());
        }
        //从消息队列中获取信息，最多等待ms毫秒，无消息则为null
        public stringJson GetMessage(int ms=20)
        {
            if (!MessageQueue.Exists(mqmessagefn))
                return null;
            MQMessage = new MessageQueue(mqmessagefn);
            MQMessage.Formatter = new BinaryMessageFormatter();
            try
            {
                // Receive waits up to ms milliseconds. With the default of 20, an empty queue
                // throws a timeout exception after 20 ms, and the catch turns it into null, as it
                // does for any other failure.
                Message msg = MQMessage.Receive(new TimeSpan(0, 0, 0, 0, ms));
                if (msg == null)
                {
                    return null;
                }

                // The body is read as raw bytes rather than deserialized, so only a single
                // byte-array record is accepted.
                byte[] body = ReadByteArrayBody(msg.BodyStream);
                if (body == null)
                {
                    return null;
                }
                // Returns null when the packet fails the converter's flag or length checks; by
                // then the message has already been removed from the queue.
                return Json.stringJson.ConvertBytesTostringJson(body, Type.SmartHomeChannel.SHFLAG);
            }
            catch
            {
                return null;
            }
        }

        //添加提醒信息到提醒队列////////////////////////////////////////////
        public bool AddNotify(byte[] msg)
        {
            // Works like AddMessage but on the notify queue; returns false once that queue no
            // longer exists.
            if (!MessageQueue.Exists(mqnotifyfn))
                return false;
            MQNotify = new MessageQueue(mqnotifyfn);
            Message M = new Message();

            MQNotify.Formatter = new BinaryMessageFormatter();
            MQNotify.Formatter.Write(M, msg);
            MQNotify.Send(M);

            return true;
        }
        //添加提醒型信息到队列////////////////////////////////////////////
        public bool AddNotify(stringJson msg)
        {
            if (msg == null)
                return false;
            return AddNotify(msg.GetBytes());
        }
        //从提醒队列中获取信息，最多等待ms毫秒，无消息则为null
        public stringJson GetNotify(int ms=20)
        {
            // Applies the same receive, timeout and decoding rules as GetMessage to the notify
            // queue.
            if (!MessageQueue.Exists(mqnotifyfn))
                return null;
            MQNotify = new MessageQueue(mqnotifyfn);
            MQNotify.Formatter = new BinaryMessageFormatter();
            try
            {
                Message msg = MQNotify.Receive(new TimeSpan(0, 0, 0, 0, ms));
                if (msg == null)
                {
                    return null;
                }

                byte[] body = ReadByteArrayBody(msg.BodyStream);
                if (body == null)
                {
                    return null;
                }
                return Json.stringJson.ConvertBytesTostringJson(body, Type.SmartHomeChannel.SHFLAG);
            }
            catch
            {
                return null;
            }
        }

        //读取BinaryMessageFormatter写入的byte[]消息体（只接受单个字节数组记录）
        private static byte[] ReadByteArrayBody(Stream body)
        {
            // Walks the fixed record sequence for one primitive byte array and returns null at the
            // first byte that does not match, before copying any data.
            if (body == null)
                return null;
            BinaryReader r = new BinaryReader(body);
            if (r.ReadByte() != 0)      //SerializedStreamHeader
                return null;
            r.ReadBytes(16);            //RootId, HeaderId, MajorVersion, MinorVersion
            if (r.ReadByte() != 15)     //ArraySinglePrimitive
                return null;
            r.ReadInt32();              //ObjectId
            int length = r.ReadInt32();
            if (r.ReadByte() != 2)      //PrimitiveType Byte
                return null;
            // The declared length must fit in the rest of the stream. Example: after the header,
            // record and type bytes the position is 27, so a 32-byte body can hold at most a
            // 5-byte array. Anything after the array is left unread.
            if (length < 0 || length > body.Length - body.Position)
                return null;
            byte[] data = r.ReadBytes(length);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is rejected here.
            if (data.Length != length)
                return null;
            return data;
        }

        //创建Mutex，如果Mutex已存在则打开
        public   static bool CreateMutex(string mutexName, ref System.Threading.Mutex mutex)
        {
            // Record why OpenExisting failed; the choice between creating the mutex and changing
            // its permissions depends on them.
            bool DoesNotExist = false;
            bool NotAllowUser = false;
            bool CreatedNew = false;

            try
            {
                // Opens with default rights. If this succeeds, neither flag is set and the method
                // returns true with that mutex.
                mutex = Mutex.OpenExisting(mutexName);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                DoesNotExist = true;
            }
            catch (UnauthorizedAccessException)
            {
                NotAllowUser = true;
            }

            if (DoesNotExist)
            {
                string user = Environment.UserDomainName + "\\"
                              + Environment.UserName;

                MutexSecurity mSec = new MutexSecurity();
                // The new mutex denies the current user Modify and Synchronize but allows reading
                // and changing permissions. A later plain OpenExisting by this user therefore
                // throws UnauthorizedAccessException and goes through the NotAllowUser branch
                // below.
                MutexAccessRule ruleDeny = 
                    new MutexAccessRule(user,
                        MutexRights.Modify | MutexRights.Synchronize,
                        AccessControlType.Deny);

                MutexAccessRule ruleAllow = 
                    new MutexAccessRule(user,
                                        MutexRights.ReadPermissions  |
                                        MutexRights.ChangePermissions ,
                                        AccessControlType.Allow);

                mSec.AddAccessRule(ruleDeny);
                mSec.AddAccessRule(ruleAllow);
                //创建mutex, 通过上面设定的传入
                //true代表希望获取互斥体初始所有权
                mutex = new  Mutex(true, mutexName, out CreatedNew, mSec);

                // CreatedNew is false when the name came into existence between the failed open
                // and this call; the method then returns false without releasing it.
                if (!CreatedNew)
                {
                    return false;
                }
                // Releases the ownership taken at creation so that the first WaitOne by any user
                // of the mapping does not block.
                mutex.ReleaseMutex();
            }
            else if (NotAllowUser)
            {
                //非正常权限打开mutex
                try
                {
                    //1 使用合适的权限打开mutex object
                    mutex = Mutex.OpenExisting(mutexName, 
                                               MutexRights.ReadPermissions |
                                               MutexRights.ChangePermissions);

                    //2 获取mutex对象的安全描述
                    MutexSecurity security = mutex.GetAccessControl();

                    string user = Environment.UserDomainName + "\\"
                                  + Environment.UserName;

                    //3 设定相应权限并应用到安全描述上
                    MutexAccessRule ruleDeny = 
                        new MutexAccessRule(user,
                            MutexRights.Modify | MutexRights.Synchronize,
                            AccessControlType.Deny);

                    // Removes a deny rule matching the one set at creation; the allow rule below
                    // then grants Modify and Synchronize, which ReleaseMutex and WaitOne need.
                    security.RemoveAccessRule(ruleDeny);

                    MutexAccessRule ruleAllow = 
                        new MutexAccessRule(user,
                                            MutexRights.Modify | MutexRights.Synchronize,
                                            AccessControlType.Allow);

                    security.AddAccessRule(ruleAllow);

                    mutex.SetAccessControl(security);
                    // Reopens with default rights now that the user may synchronize. A missing
                    // right to read or change permissions anywhere in this branch ends in false.
                    mutex = Mutex.OpenExisting(mutexName);
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }
            return true;
        }
  }
}
