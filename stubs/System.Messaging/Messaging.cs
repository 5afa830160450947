// Stand-in for MSMQ (System.Messaging), for running HomeLibrary where Windows is not.
// It holds only the members that HomeLibrary calls. A queue is a folder, one per queue path, under
// "msmq" in the system's temporary folder, and a message is a file in it, so that the processes of
// one machine share a queue as they do with MSMQ.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

namespace System.Messaging
{
    public enum MessageQueueAccessRights
    {
        FullControl = 983103
    }

    public interface IMessageFormatter
    {
        void Write(Message message, object obj);
    }

    // Puts the BinaryFormatter serialization of the object into the message's body.
    public class BinaryMessageFormatter : IMessageFormatter
    {
        public void Write(Message message, object obj)
        {
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, obj);
            stream.Position = 0;
            message.BodyStream = stream;
        }
    }

    public class Message
    {
        public Stream BodyStream { get; set; }
    }

    public class MessageQueue
    {
        private static long sent;
        private readonly string folder;

        public MessageQueue(string path)
        {
            folder = Folder(path);
        }

        public string Label { get; set; }

        public IMessageFormatter Formatter { get; set; }

        private static string Folder(string path)
        {
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\' }))
                path = path.Replace(c, '_');
            return Path.Combine(Path.GetTempPath(), "msmq", path.ToLowerInvariant());
        }

        public static bool Exists(string path)
        {
            return Directory.Exists(Folder(path));
        }

        public static MessageQueue Create(string path)
        {
            Directory.CreateDirectory(Folder(path));
            return new MessageQueue(path);
        }

        public static void Delete(string path)
        {
            Directory.Delete(Folder(path), true);
        }

        // There are no accounts to grant rights to: nothing changes.
        public void SetPermissions(string user, MessageQueueAccessRights rights)
        {
        }

        public void Purge()
        {
            foreach (string file in Directory.GetFiles(folder, "*.msg"))
                File.Delete(file);
        }

        public void Send(object obj)
        {
            Message message = obj as Message;
            if (message == null)
            {
                message = new Message();
                Formatter.Write(message, obj);
            }
            // Written under a hidden name, then renamed, so that a receiver never sees half a message.
            string name = string.Format("{0:D19}-{1:D10}-{2:N}", DateTime.UtcNow.Ticks, Interlocked.Increment(ref sent), Guid.NewGuid());
            string hidden = Path.Combine(folder, "." + name);
            using (FileStream file = File.Create(hidden))
                message.BodyStream.CopyTo(file);
            File.Move(hidden, Path.Combine(folder, name + ".msg"));
        }

        // Takes the oldest message; throws when none comes within the timeout, as MSMQ does.
        public Message Receive(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                foreach (string file in Directory.GetFiles(folder, "*.msg").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string taken = Path.ChangeExtension(file, ".taken");
                    try
                    {
                        File.Move(file, taken);
                    }
                    catch (IOException)
                    {
                        continue; // another receiver took it first
                    }
                    Message message = new Message();
                    message.BodyStream = new MemoryStream(File.ReadAllBytes(taken));
                    File.Delete(taken);
                    return message;
                }
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("No message came within " + timeout + ".");
                Thread.Sleep(5);
            }
        }
    }
}
