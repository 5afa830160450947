using System;

namespace HomeLibrary.Type
{
    /// <summary>
    /// 智能家居通信通道的协议常量
    /// </summary>
    public class SmartHomeChannel
    {
        //消息协议标志，stringJson 的包以它开头
        public const int SHFLAG = 0xAA11;
    }
}
