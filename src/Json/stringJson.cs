/*
 * Builds and parses a binary name–value packet. Names map to raw byte values held in mDictionary,
 * and strings are stored as UTF-8. GetBytes writes a protocol flag, a total length and an entry
 * count, then the entries. ReadFromBytes refills an existing instance from such a packet, while
 * ConvertBytesTostringJson builds a new one. Both reject a buffer whose first int differs from the
 * expected flag or whose declared length exceeds the buffer, so the flag used to build a packet
 * must match the one the reader checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
//该类需要平台支持：FrameWord4.0 以上



namespace HomeLibrary.Json
{
    //json格式消息处理类
    public class stringJson
    {
        /// <summary>
        /// Public so that the static converter can fill it directly. Keys are names and values are
        /// the bytes as added; adding a name that already exists replaces its value.
        /// </summary>
        public Dictionary<string, byte[]> mDictionary;
        /// <summary>
        /// Written as the first int of every packet from GetBytes; it is SmartHomeChannel.SHFLAG
        /// unless the second constructor supplies another value.
        /// </summary>
        private int flag = Type.SmartHomeChannel.SHFLAG;//消息协议标志
        //构造函数
        public stringJson()
        {
            mDictionary = new Dictionary<string, byte[]>();
            flag = Type.SmartHomeChannel.SHFLAG;
        }
        public stringJson(int _flag)
        {
            mDictionary = new Dictionary<string, byte[]>();
            flag = _flag;
        }
        //清空所有数据
        public void Clear()
        {
            if (mDictionary != null)
            {
                mDictionary.Clear();
            }
        }
        /// <summary>
        /// 使用string方式，将名值对数据加入。
        /// </summary>
        /// <param name="name">名</param>
        /// <param name="valume">值</param>
        public void AddNameValume(String name, String valume)
        {
          
            // The indexer overwrites an earlier value under the same name instead of throwing;
            // GetValume decodes the stored UTF-8 bytes back to text.
            mDictionary[name] = Encoding.UTF8.GetBytes(valume);
         
        }
        /// <summary>
        /// 使用char[]方式，将名值对数据加入。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="valume"></param>
        public void AddNameValume(String name, char[] valume)
        {
           
            mDictionary[name] = Encoding.UTF8.GetBytes(valume);
          
        }
        /// <summary>
        /// 使用Stream方式，将名值对数据加入。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="valume"></param>
        public void AddNameValume(String name, Stream valume)
        {
           
               
              
                // The buffer is sized from the stream's Length, so the stream must be able to
                // report its length.
                byte[] buff = new byte[valume.Length];
                valume.Read(buff, 0, (int)valume.Length);
                mDictionary[name] = buff;
            
          
        
        }
        /// <summary>
        /// 使用byte[]方式，将名值对数据加入。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="valume"></param>
        public void AddNameValume(String name, byte[] valume)
        {
            // Stores the caller's array reference itself, so later changes to that array appear in
            // the stored value and in any packet built afterwards.
            mDictionary[name] = valume;
            
        }

        /// <summary>
        /// 删除指定名的内容
        /// </summary>
        /// <param name="Name"></param>
        public void DeleteName(string Name)
        {
           
            if(mDictionary.Keys.Contains(Name))
            {
                mDictionary.Remove(Name);
            }
          

        }
        /// <summary>
        /// 获取指定名的值
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public string GetValume(string Name)
        {

            if (mDictionary.Keys.Contains(Name))
            {
                // Decodes the stored bytes as UTF-8 whichever overload added them, so a value
                // added as binary data comes back as its UTF-8 reading.
                char[] cchs = Encoding.UTF8.GetChars(mDictionary[Name]);

                return new string(cchs);
            }
            // An absent name gives null rather than an exception; GetValumeArray does the same for
            // the raw bytes.
            return null;
        }
        /// <summary>
        /// 获取指定名的将名值对数据和数据类型
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public byte[] GetValumeArray(string Name)
        {
            if (mDictionary.Keys.Contains(Name))
            {
                return mDictionary[Name];
            }
            return null;
        }
        /// <summary>
        /// 获取所有的名
        /// </summary>
        /// <returns></returns>
        public string[] GetNames()
        {

            return mDictionary.Keys.ToArray();
        }

        //重载toString 方法
        public override string ToString()
        {
            // Produces one name=value line per entry with CRLF endings and decodes every value as
            // text; an empty instance gives an empty string.
            string str="";
            foreach (string item in mDictionary.Keys)
            {
                 str += item+"="+GetValume(item)+"\r\n";
            }
            return str;
        }

        //获取要发送的byte[]
        public byte[] GetBytes()
        {
            // Packet layout is int flag, int total length, int entry count, then for each entry a
            // BinaryWriter string (7-bit length prefix plus UTF-8 bytes), an int value length and
            // the value bytes. Example: one entry named "a" with a 2-byte value gives
            // 4+4+4+1+1+4+2 = 20 bytes, and 20 is written as the length.
            MemoryStream stream = new MemoryStream();
            BinaryWriter W = new BinaryWriter(stream, Encoding.UTF8);
            W.Write(flag);
            // Placeholder for the total length, which is only known once every entry is written.
            W.Write(0);
            W.Write(mDictionary.Count);
            foreach (string item in mDictionary.Keys)
            {
                W.Write(item);
                byte[] buff = mDictionary[item];
                W.Write(buff.Length);
                stream.Write(buff, 0, buff.Length);
            }
            // Returns to offset 4, just past the flag, to overwrite the placeholder with the final
            // stream length, then moves back to the end; ToArray copies the whole stream whatever
            // the position.
            W.Seek(4,SeekOrigin.Begin);
            W.Write((int)stream.Length );
            W.Seek((int)stream.Length, SeekOrigin.Begin);
            byte[] rtbuff = stream.ToArray();
            W.Close();
            W.Dispose();
            stream.Dispose();
            return rtbuff;
        }
        //从一组字节数据中重建名值队数据
        public void ReadFromBytes(byte[] buffer,int _flag)
        {
            // Clearing first means every early return leaves the instance empty instead of holding
            // the previous packet.
            mDictionary.Clear();
            // Eight bytes are the minimum needed for the flag and the length field.
            if (buffer.Length < 8)
            {
                return;
            }
          
            MemoryStream stream = new MemoryStream();
            stream.Write(buffer, 0, buffer.Length);
            stream.Position = 0;
            BinaryReader r = new BinaryReader(stream, Encoding.UTF8);
            int cua = r.ReadInt32();
           if( _flag!=cua)
           {
               r.Close();
               r.Dispose();
               stream.Dispose();
               return;
           }
           cua = r.ReadInt32();
           // The declared length may be smaller than the buffer, because trailing bytes are never
           // read, but it may not be larger.
           if (buffer.Length < cua)
           {
               r.Close();
               r.Dispose();
               stream.Dispose();
               return;
           }
           int count = r.ReadInt32();
            int i = 0;
            // Entries are read until count is reached. If the data ends or is malformed first, the
            // exception is swallowed and the entries already read stay in the dictionary.
            try
            {
                while (i < count)
                {
                    i++;
                    string name = r.ReadString();
                    cua = r.ReadInt32();
                    byte[] temp = r.ReadBytes(cua);
                    mDictionary[name] = temp;
                }
            }
            catch 
            {

            }
            r.Close();
            r.Dispose();
            stream.Dispose();
        }

        /// <summary>
        /// 质量消息包转stringJson
        /// </summary>
        /// <param name="buffer">字节数据</param>
        /// <returns></returns>
        static public stringJson ConvertBytesTostringJson(byte[] buffer,int _flag)
        {

          
         // Uses the same checks and layout as ReadFromBytes, but returns null instead of an empty
         // instance when a check fails.
         if (buffer.Length < 8)
            {
                return null;
            }

            MemoryStream stream = new MemoryStream();
            stream.Write(buffer, 0, buffer.Length);
            stream.Position = 0;
            BinaryReader r = new BinaryReader(stream, Encoding.UTF8);
            int cua = r.ReadInt32();
            if (_flag != cua)
            {
                r.Close();
                r.Dispose();
                stream.Dispose();
                return null;
            }
            cua = r.ReadInt32();
            if (buffer.Length < cua)
            {
                r.Close();
                r.Dispose();
                stream.Dispose();
                return null;
            }
            int count = r.ReadInt32();
            int i = 0;
            // The new instance takes the checked flag, so GetBytes on it writes the same flag
            // back.
            stringJson jsn = new stringJson(_flag);
            // A truncated entry list still yields an instance that holds the entries parsed before
            // the failure.
            try
            {
                while (i < count)
                {
                    i++;
                    string name = r.ReadString();
                    cua = r.ReadInt32();
                    byte[] temp = r.ReadBytes(cua);
                    jsn.mDictionary[name] = temp;
                }
            }
            catch
            {

            }
            r.Close();
            r.Dispose();
            stream.Dispose();
            return jsn;
        }
    }
}
