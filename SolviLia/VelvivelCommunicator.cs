using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;

namespace SolviLia
{
    /// <summary>
    /// Owns one serial port, turns incoming bytes into frames, and reports CTS changes as connect
    /// and disconnect.
    /// </summary>
    internal class VelvivelCommunicator
    {
        public event VelvivelCommunicationDataEventHandler DataReceived;
        private void causeDataReceived(object data)
        {
            if (DataReceived != null)
            {
                DataReceived(this, data);
            }
        }


        public event VelvivelCommunicationEventHandler Connected;
        private void causeConnected()
        {
            if (Connected != null)
            {
                Connected(this);
            }
        }


        public event VelvivelCommunicationEventHandler Disconnected;
        private void causeDisconnected()
        {
            if (Disconnected != null)
            {
                Disconnected(this);
            }
        }

        /// <summary>
        /// ターゲットデバイスとの通信に利用するシリアルポート
        /// </summary>
        private SerialPort serialPort;

        /// <summary>
        /// readのループ制限。たまにループから脱落しなくなるバグ？があるので最大回数を指定しておく。
        /// </summary>
        private const int MAX_READ_LOOP = 10;

        /// <summary>
        /// default Constructor
        /// </summary>
        public VelvivelCommunicator()
        {
            serialPort = new SerialPort();
            serialPort.PinChanged += new SerialPinChangedEventHandler(serialPort_PinChanged);
            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            this.IsStarted = false;
        }

        /// <summary>
        /// データ受信時のイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Serialises reads so one frame is assembled at a time; the handler runs on a port
                // thread.
                lock (this)
                {
                    while (serialPort.BytesToRead > 0 && serialPort.IsOpen)
                    {
                        int readByte = serialPort.ReadByte();

                        // Bytes before a 0x01 start byte are dropped until the next start byte.
                        if (readByte == 0x01 || readByte == -1)
                        {
                            if (readByte != -1)
                            {
                                Byte sof = (Byte) readByte;
                                Byte[] lengthBytes = new Byte[2];
                                int readCount = serialPort.Read(lengthBytes, 0, 2);

                                // Read returns as soon as one byte is there, so a second length byte
                                // still on its way is waited for.
                                if (readCount == 1)
                                {
                                    readCount += serialPort.Read(lengthBytes, 1, 1);
                                }
                                if (readCount < 2)
                                {
                                    return;
                                }

                                // Keeps the wire order for the copy into the frame; lengthBytes is
                                // reversed in place just below.
                                Byte[] wireLengthBytes = (Byte[])lengthBytes.Clone();


                                if (BitConverter.IsLittleEndian)
                                {
                                    Array.Reverse(lengthBytes);
                                }
                                UInt16 byteLength = BitConverter.ToUInt16(
                                    lengthBytes, 0);

                                // The length counts the whole frame, including SOF and the two
                                // length bytes, so 3 bytes are already filled and byteLength - 3
                                // remain.
                                Byte[] frameBytes = new Byte[byteLength];
                                frameBytes[0] = sof;
                                wireLengthBytes.CopyTo(frameBytes, 1);

                                // 通信タイミングによってSerialPortから取ってくる文字数が一定じゃない場合があるので
                                // あらかじめ受け取るべきデータ長から無理やり全部ひろってくる。
                                // たまにループから抜けなくなるので抜けられなくなった場合はあきらめて抜けてる。
                                int rawlength = 0;
                                int loopCount = 0;
                                do
                                {
                                    // Read may return fewer bytes than asked, so it resumes at the
                                    // next free slot until the frame is full.
                                    rawlength += serialPort.Read(frameBytes, rawlength + 3, byteLength - 3 - rawlength);
                              
                                    loopCount++;

                                } while (loopCount < VelvivelCommunicator.MAX_READ_LOOP && rawlength < byteLength - 3);

                                if (rawlength >= byteLength - 3)// ちゃんと読み込めた？
                                {
                                    VelvivelData data;
                                    // Command codes 0x60 and 0x61 carry tag data; every other code
                                    // is treated as a command response.
                                    if (frameBytes[3] == 0x60 || frameBytes[3] == 0x61)
                                    {
                                        data = new VelvivelTagData(frameBytes);
                                    }
                                    else
                                    {
                                        data = new VelvivelCommandResponseData(frameBytes);
                                    }
                                    causeDataReceived(data);
                                }

                            }
                            
                        }
                        
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ピンが変化したときのイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (e.EventType == SerialPinChange.CtsChanged)
            {
                // CTS high is taken as the device being attached.
                this.IsConnected = ((SerialPort)sender).CtsHolding;
                if(this.IsConnected){
                    causeConnected();
                }else{
                    causeDisconnected();
                }
            }
        }


        /// <summary>
        /// コネクションが開始されているかどうか
        /// </summary>
        public bool IsStarted
        {
            get;
            private set;

        }


        /// <summary>
        /// ターゲットデバイスにつながっているかどうか
        /// </summary>
        public bool IsConnected
        {
            get;
            private set;
        }


        /// <summary>
        /// Communicatorの開始
        /// </summary>
        /// <param name="port"></param>
        public void Start(string port)
        {
            serialPort.PortName = port;
            serialPort.Encoding = Encoding.UTF8;
            try
            {
                serialPort.Open();
                this.IsStarted = true;
                // Sets the initial connection state from CTS, because PinChanged fires only on
                // later changes.
                this.IsConnected = serialPort.CtsHolding;
                if (this.IsConnected)
                {
                    causeConnected();
                }
            }
            catch (Exception)
            {
                // Rethrown unchanged, and IsStarted stays false when Open fails.
                throw;
            }
        }

        /// <summary>
        /// Communicatorの終了
        /// </summary>
        public void Stop()
        {
            serialPort.Close();
            // The port is disposed, so Start cannot be called again on this instance.
            serialPort.Dispose();
            this.IsConnected = false;
            this.IsStarted = false;
        }

        /// <summary>
        /// VelvivelCommandDataをSerialPortに送る
        /// </summary>
        /// <param name="data"></param>
        public void Send(VelvivelCommandData data)
        {
            var rawData = data.GetBytes();
            this.Send(rawData);
        }

        /// <summary>
        /// 生のBytes配列を送信する
        /// </summary>
        /// <param name="data"></param>
        public void Send(Byte[] data)
        {

            if (!this.IsStarted)
            {
                // Sending before Start is rejected here instead of by the closed port.
                throw new VelvivelCommunicationException("Not Started.");
            }

            serialPort.Write(data, 0, data.Length);
        }

    }
}
