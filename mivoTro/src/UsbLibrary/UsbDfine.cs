/*
 * Event argument types for the USB board: one carries bytes received, the other bytes to send,
 * each as a readonly array set once in its constructor.
 */
using System;

namespace UsbLibrary
{
    /// <summary>
    /// USB デバイス系 インターフェース
    /// </summary>
    public class DataRecievedEventArgs : EventArgs
    {
        /// <summary>
        /// 受信データ
        /// </summary>
        public readonly byte[] data;
        /// <summary>
        /// USB デバイス系 インターフェース
        /// </summary>
        public DataRecievedEventArgs(byte[] data)
        {
            // The array reference is kept as passed, so later changes made by the caller to that
            // array show through.
            this.data = data;
        }
    }
    /// <summary>
    /// 送信データクラス
    /// </summary>
    public class DataSendEventArgs : EventArgs
    {
        /// <summary>
        /// 送信データ
        /// </summary>
        public readonly byte[] data;
        /// <summary>
        /// USB デバイス系 インターフェース
        /// </summary>
        public DataSendEventArgs(byte[] data)
        {
            this.data = data;
        }
    }
}
