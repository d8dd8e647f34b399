namespace ObvoFen.Utilities
{
    /// <summary>
    /// 数据通信状态。
    /// </summary>
    public enum SerialState
    {
        /// <summary>
        /// 初始状态。
        /// </summary>
        Init = 0,

        /// <summary>
        /// 操作成功。
        /// </summary>
        OperateOK = 1,

        /// <summary>
        /// 串行端口不可用。
        /// </summary>
        NotFoundPort = 2,

        /// <summary>
        /// 串行端口不存在。
        /// </summary>
        NotExistPort = 3,

        /// <summary>
        /// 串行端口对象为 null。
        /// </summary>
        SerialPortNull = 4,

        /// <summary>
        /// 打开串行端口时发生异常。
        /// </summary>
        OpenException = 5,

        /// <summary>
        /// 发送数据时发生异常。
        /// </summary>
        SendException = 6,

        /// <summary>
        /// 发送数据为空。
        /// </summary>
        SendDataEmpty = 7,

        /// <summary>
        /// 接收数据超时。
        /// </summary>
        ReadTimeout = 8,

        /// <summary>
        /// 接收数据时发生异常。
        /// </summary>
        ReadException = 9
    }
}
