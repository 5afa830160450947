/*
 * Exercises ShareMemory's two packet queues, Message and Notify, and its marshalled data block
 * between two instances that share one Mutex and one name. xUnit builds a new class instance for
 * each test, so each test gets its own random name, and its queues and block are kept apart from
 * the other tests'. The constructor initializes both instances on that name. Dispose closes both,
 * deletes the two queues once through the first instance, and removes the file under /dev/shm that
 * carries the name.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using HomeLibrary.Json;
using Xunit;

namespace HomeLibrary.Tests
{
    // Two ShareMemory objects on one name, as two processes would open it, over the MSMQ and
    // Windows API stand-ins (stubs/System.Messaging, stubs/win32).
    public class ShareMemoryTests : IDisposable
    {
        /// <summary>
        /// Sequential layout lets the struct be marshalled field by field into the block and read
        /// back with the same layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Status
        {
            public int Temperature;
            public double Humidity;
        }

        private readonly string name = "HomeLibraryTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Both instances get this Mutex, and MutexIsFree later probes it from another thread.
        /// </summary>
        private readonly Mutex mutex = new Mutex();
        private readonly ShareMemory.ShareMemory first;
        private readonly ShareMemory.ShareMemory second;

        public ShareMemoryTests()
        {
            first = new ShareMemory.ShareMemory(mutex);
            second = new ShareMemory.ShareMemory(mutex);
            // Init returns 0 on success; any other value is a failure code.
            Assert.Equal(0, first.Init(name, 4096));
            Assert.Equal(0, second.Init(name, 4096));
        }

        public void Dispose()
        {
            first.Close();
            second.Close();
            first.DeleteMessageMQ();
            first.DeleteNotifyMQ();
            File.Delete("/dev/shm/" + name);
        }

        private static stringJson Packet(string room)
        {
            stringJson json = new stringJson();
            json.AddNameValume("room", room);
            json.AddNameValume("light", "on");
            return json;
        }

        [Fact]
        public void MessagesSentByOneAreReceivedByTheOtherInOrder()
        {
            Assert.True(first.AddMessage(Packet("kitchen")));
            Assert.True(first.AddMessage(Packet("hall")));

            // Two sends and then two receives: kitchen comes out before hall, so the queue keeps
            // send order.
            stringJson received = second.GetMessage();
            Assert.Equal(new[] { "room", "light" }, received.GetNames());
            Assert.Equal("kitchen", received.GetValume("room"));
            Assert.Equal("on", received.GetValume("light"));
            Assert.Equal("hall", second.GetMessage().GetValume("room"));
        }

        [Fact]
        public void NotifyQueueCarriesPacketsAndQueuesGiveNullOrFalseWhenTheyCannot()
        {
            Assert.True(first.AddNotify(Packet("porch")));
            Assert.Equal("porch", second.GetNotify().GetValume("room"));
            // A notify packet does not land in the Message queue, so a receive there with nothing
            // waiting gives null.
            Assert.Null(second.GetMessage());
            // A packet built with a flag other than SHFLAG is sent, but it is not read back as a
            // packet, so the receive gives null.
            Assert.True(first.AddMessage(new stringJson(0x1234)));
            Assert.Null(second.GetMessage());

            // Once the queue is deleted, sending reports false and receiving gives null; neither
            // call throws.
            second.DeleteMessageMQ();
            Assert.False(first.AddMessage(Packet("hall")));
            Assert.Null(first.GetMessage());
        }

        [Fact]
        public void BlockWrittenByOneIsReadByTheOtherUntilClosed()
        {
            first.ObjectToShareMemory(new Status { Temperature = 21, Humidity = 0.45 });

            // The argument only supplies the type; the result is a boxed copy read from the block.
            Status read = (Status)second.ShareMemoryToObject(new Status());
            Assert.Equal(21, read.Temperature);
            Assert.Equal(0.45, read.Humidity);
            second.Close();
            // After Close the block cannot be read, and the call gives null.
            Assert.Null(second.ShareMemoryToObject(new Status()));
            ShareMemory.ShareMemory unnamed = new ShareMemory.ShareMemory(mutex);
            // An empty name makes Init fail with code 3; the queue deletes that follow run even
            // though Init failed.
            Assert.Equal(3, unnamed.Init("", 4096));
            unnamed.DeleteMessageMQ();
            unnamed.DeleteNotifyMQ();
        }

        [Fact]
        public void BlockCallsThatCannotMarshalStillReleaseTheMutex()
        {
            // The probe runs on another thread because a Mutex is reentrant for its owner, so a
            // WaitOne on the test thread would succeed even while the mutex was held.
            bool MutexIsFree()
            {
                bool free = false;
                Thread other = new Thread(() => { free = mutex.WaitOne(0); if (free) mutex.ReleaseMutex(); });
                other.Start();
                other.Join();
                return free;
            }

            // A string cannot be marshalled as the block's structure, so the call throws; the
            // check after it shows the mutex was released on that path.
            Assert.ThrowsAny<Exception>(() => first.ObjectToShareMemory("text"));
            Assert.True(MutexIsFree());
            Assert.ThrowsAny<Exception>(() => second.ShareMemoryToObject("text"));
            Assert.True(MutexIsFree());
        }

        [Fact]
        public void CreateMutexOpensTheExistingMutexOfThatName()
        {
            // Created already owned, so the test thread holds the named mutex before CreateMutex
            // runs.
            using (Mutex existing = new Mutex(true, name + "Mutex"))
            {
                Mutex opened = null;
                Assert.True(ShareMemory.ShareMemory.CreateMutex(name + "Mutex", ref opened));

                bool free = true;
                Thread other = new Thread(() => free = opened.WaitOne(0));
                other.Start();
                other.Join();
                // The other thread cannot take the opened mutex while the test thread owns
                // "existing", which shows both are the same named mutex.
                Assert.False(free);
                existing.ReleaseMutex();
            }
        }
    }
}
