using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Security.Cryptography;

namespace SolviLia
{
	public sealed class VelvivelWrapper : Component, INotifyPropertyChanged
	{


		#region オブジェクトの構築

		public VelvivelWrapper ()
		{
			InitializeComponent ();
			this.eventConnected = new VelvivelCommunicationEventHandler (this.communicator_Connected);
			this.eventDisconnected = new VelvivelCommunicationEventHandler (this.communicator_Disconnected);
			this.eventDataReceived = new VelvivelCommunicationDataEventHandler (this.communicator_DataReceived);
		}

		#endregion

		#region フィールド

		private const string DEBUG_LICENSE = "44-B1-E6-89-A5-4A-BE-17-9B-42-63-B8-7D-04-B4-B8-C4-0C-84-F0-F6-5C-C3-07-A2-4B-D7-D5-59-BE-6F-E1";
		private const byte UID_TAG_CODE = 0x60;

		#endregion

		#region プロパティ

		/// <summary>
		/// リーダ (ライタ) から最後に受信したタグのデータを取得します。
		/// </summary>
		public List<byte[]> LastTagData {
			get { return new List<byte[]> (this.lastTagData); }
			private set { this.lastTagData = value; this.causePropertyChanged ("LastTagData"); }
		}

		/// <summary>
		/// LastTagData で取得するタグのデータが UID であるかを表します。
		/// </summary>
		public bool LastTagIsUID {
			get { return this.lastTagIsUID; }
			private set { this.lastTagIsUID = value; this.causePropertyChanged ("LastTagIsUID"); }
		}

		/// <summary>
		/// リーダ (ライタ) に接続するときに使用するシリアルポートの名前を設定および取得します。
		/// </summary>
		public string PortName { get; set; }

		/// <summary>
		/// SDK の使用を認可するライセンスを設定および取得します。
		/// </summary>
		public string LicenseKey { get; set; }

		/// <summary>
		/// リーダ (ライタ) が既に接続されているかどうかを取得します。
		/// </summary>
		public bool IsConnected {
			get { return (this.communicator != null && this.communicator.IsConnected); }
		}

		/// <summary>
		/// リーダ (ライタ) を実行可能な状態であるか取得します。
		/// </summary>
		public bool IsStarted {
			get { return (this.communicator != null && this.communicator.IsStarted); }
		}

		#endregion

		#region SDK の制御

		/// <summary>
		/// リーダ (ライタ) との通信を開始します。
		/// </summary>
		public void Start ()
		{
			// The key passes only if the uppercase, hyphen-separated hex of SHA-256 over its UTF-8
			// bytes equals the stored digest. Any failure, including a null key, surfaces as
			// VelvivelException.
			if (!this.IsStarted) {
				var sha256 = new SHA256Managed ();
				try {
					var license = "";
					license = this.LicenseKey;
					var hash = sha256.ComputeHash (Encoding.UTF8.GetBytes (license));
					var hashStr = BitConverter.ToString (hash);
					if (hashStr != DEBUG_LICENSE)
						throw new Exception ();
				} catch (Exception) {
					throw new VelvivelException ("License Key is invalid.");
				}

				// Handlers are attached before the communicator starts, so the first connect or
				// data event is not missed.
				this.communicator.Connected += this.eventConnected;
				this.communicator.Disconnected += this.eventDisconnected;
				this.communicator.DataReceived += this.eventDataReceived;
				this.communicator.Start (this.PortName);
				this.causeStateChanged ();
			}
		}

		/// <summary>
		/// リーダ (ライタ) との通信を終了します。
		/// </summary>
		public void Stop ()
		{
			if (this.IsStarted) {
				this.communicator.Stop ();
				this.communicator.Connected -= this.eventConnected;
				this.communicator.Disconnected -= this.eventDisconnected;
				this.communicator.DataReceived -= this.eventDataReceived;
				this.causeStateChanged ();
			}
		}

		#endregion

		#region Behavior

		/// <summary>
		/// リーダ (ライタ) の動作を指定した値に変更します。
		/// </summary>
		/// <param name="behavior">変更する値</param>
		public void SetBehavior (Behavior behavior)
		{
			// Settings are sent as flat key/value byte pairs. Entries whose value is null are left
			// out.
			var p = new List<byte> ();
			foreach (var bhv in behavior.RawData) {
				if (bhv.Value != null) {
					p.Add ((byte)bhv.Key);
					p.Add ((byte)bhv.Value);
				}
			}
			this.sendCommand (0x20, p.ToArray ());
		}

		/// <summary>
		/// リーダ (ライタ) のレスポンス設定を取得します。
		/// </summary>
		/// <returns>レスポンス設定</returns>
		public Behavior GetBehavior ()
		{
			var res = this.sendCommand (0x21);
			var bhv = res.GetOptIDs ().Select (pair => new KeyValuePair<Behaviors, byte?> ((Behaviors)pair.Key, pair.Value));
			return new Behavior (bhv);
		}

		#endregion

		#region ハードウェア情報取得系

		private VelvivelCommandResponseData getHardwareInfo (HardwareInfos info)
		{
			return this.sendCommand (0x22, (byte)info);
		}

		/// <summary>
		/// リーダ (ライタ) から本体のハードウェア名を取得します。
		/// </summary>
		/// <returns>ハードウェア名</returns>
		public string GetHardwareName ()
		{
			var res = this.getHardwareInfo (HardwareInfos.HardwareName);
			var bytes = new List<byte> (res.ResponseData);
			// The first response byte is skipped, and zero bytes are removed so that padding does
			// not reach the string.
			bytes.RemoveAt (0);
			bytes.RemoveAll (b => b == 0);
			return Encoding.UTF8.GetString (bytes.ToArray ());
		}

		/// <summary>
		/// リーダ (ライタ) からデバイスアドレスを取得します。
		/// </summary>
		/// <returns>デバイスアドレス (UInt16 が 3 個)</returns>
		public byte[] GetDeviceAddress ()
		{
			var res = this.getHardwareInfo (HardwareInfos.DeviceAddress);
			var bytes = new List<byte> (res.ResponseData);
			bytes.RemoveAt (0);
			return bytes.ToArray ();
		}

		/// <summary>
		/// リーダ (ライタ) からファームウェアのバージョンを取得します。
		/// </summary>
		/// <returns>バージョン</returns>
		public string GetFirmwareVersion ()
		{
			var res = this.getHardwareInfo (HardwareInfos.FirmwareVersion);
			var bytes = new List<byte> (res.ResponseData);
			bytes.RemoveAt (0);
			return Encoding.UTF8.GetString (bytes.ToArray ());
		}

		#endregion

		#region 細かい制御系

		/// <summary>
		/// リーダ (ライタ) のディップスイッチの設定を取得します。
		/// </summary>
		/// <returns>ディップスイッチの設定</returns>
		public Dipswitches GetDipSwitchState ()
		{
			var res = this.sendCommand (0x24);
			// First throws if the response has no data.
			var state = res.ResponseData.First ();
			return (Dipswitches)state;
		}

		/// <summary>
		/// リーダ (ライタ) の Behavior を初期化します。
		/// </summary>
		public void InitBehavior ()
		{
			this.sendCommand (0x23);
		}

		/// <summary>
		/// リーダ (ライタ) の電源が High 動作に対応しているか取得します。
		/// </summary>
		public BatteryPowers GetBatteryPower ()
		{
			var res = this.sendCommand (0x25);
			// Any value other than 1 counts as Low.
			if (res.ResponseData [0] != 1)
				return BatteryPowers.Low;
			else
				return BatteryPowers.High;
		}

		#endregion

		#region 便利メソッド

		private object commandLock = new object ();
		private ConcurrentDictionary<responseKey, object> responseLockHash = new ConcurrentDictionary<responseKey, object> ();
		private ConcurrentDictionary<responseKey, VelvivelCommandResponseData> responseDataHash = new ConcurrentDictionary<responseKey, VelvivelCommandResponseData> ();

		/// <summary>
		/// Sends one request and blocks until the reply with the same command code and sequence
		/// arrives, or 5000 ms pass. Because commandLock is held for the whole exchange, only one
		/// command is outstanding at a time. A timeout or missing reply throws NoResponse, and a
		/// nonzero status throws ErrorResponse carrying that status.
		/// </summary>
		private VelvivelCommandResponseData sendCommand (byte cmd, params byte[] prm)
		{
			var req = new VelvivelCommandRequestData {
				CommandCode = cmd,
				Parameter = prm
			};
			req.CalcFrameLength ();
			VelvivelCommandResponseData res = null;
			responseKey key;

			lock (this.commandLock) {
				// The byte counter starts at 0xff, so the first request carries 0xff and the next
				// 0x00. Values repeat every 256 commands, and the key pairs the sequence with the
				// command code.
				req.Sequence = this.sequence++;
				key = new responseKey (req);
				var responseLock = responseLockHash.GetOrAdd (key, k => new object ());
				lock (responseLock) {
					// The slot is cleared before sending so that a reply left over from an earlier
					// use of the same key is not taken as this one.
					this.responseDataHash [key] = null;
					this.communicator.Send (req);
					// The reply can arrive on the receive thread before Wait is reached, so the
					// slot is checked first rather than waiting out the full timeout for a pulse
					// already given. Wait releases responseLock while blocked, which lets the
					// receive side store the reply and pulse.
					if ((this.responseDataHash [key] == null) && !Monitor.Wait (responseLock, 5000))
						throw new VelvivelException (VelvivelExceptions.NoResponse);
					res = this.responseDataHash [key];
					if (res == null)
						throw new VelvivelException (VelvivelExceptions.NoResponse);
					if (res.StatusCode != 0)
						throw new VelvivelException (VelvivelExceptions.ErrorResponse, res.StatusCode);
				}
			}

			return res;
		}



		public void SetProtocol (Protocols protocol)
		{
			this.sendCommand (0x26, (byte)protocol);
		}

		/// <summary>
		/// 操作可能なデバイスが存在しているかチェックします。
		/// </summary>
		/// <param name="devices">チェックするデバイス</param>
		/// <param name="runTime">チェック動作を実施する時間 (1 - 10)</param>
		/// <param name="waitTime">１チェック後、デバイスの停止を行う時間 (1 - 10)</param>
		/// <param name="loopCount">チェック処理を行う回数</param>
		public void RunDevice (Devices devices, byte runTime, byte waitTime, byte loopCount)
		{
			// Devices must be 1 to 3, loopCount 1 to 5, and both times 1 to 10 inclusive.
			if ((devices == Devices.Nothing)
			    || ((byte)devices > 3)
			    || (loopCount > 5) || (loopCount < 1)
			    || (runTime > 10) || (runTime < 1)
			    || (waitTime > 10) || (waitTime < 1)
			)
				throw new VelvivelException (VelvivelExceptions.InvalidParameters);

			this.sendCommand (0x40, (byte)devices, runTime, waitTime, loopCount);
		}

		/// <summary>
		/// RF 通信機能を有効にします。
		/// </summary>
		public void EnableRF ()
		{
			this.sendCommand (0x41, 0x01);
		}

		/// <summary>
		/// RF 通信機能を無効にします。
		/// </summary>
		public void DisableRF ()
		{
			this.sendCommand (0x41, 0x00);
		}

		/// <summary>
		/// Returns big-endian bytes on any host, so 0x1234 gives 0x12 then 0x34.
		/// </summary>
		private IEnumerable<byte> ushortToBytes (ushort s)
		{
			var bytes = BitConverter.GetBytes (s); 
			if (BitConverter.IsLittleEndian)
				return bytes.Reverse ();
			else
				return bytes;
		}

		#endregion

		#region イベント処理

		#region PropertyChanged

		/// <summary>
		/// プロパティが変更されたときに発生します。
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		private void causePropertyChanged (string propName)
		{
			if (PropertyChanged != null)
				PropertyChanged (this, new PropertyChangedEventArgs (propName));
		}

		#endregion

		#region TagDataRecieved

		/// <summary>
		/// リーダ (ライタ) からタグのデータの情報を受信したときに発生します。
		/// </summary>
		public event TagDataEventHandler TagDataRecieved;

		#endregion

		#region TagErrorRecieved

		/// <summary>
		/// リーダ (ライタ) からタグの取得中にエラーが発生したときに発生します。
		/// </summary>
		public event TagErrorEventHandler TagErrorRecieved;

		#endregion

		#region StateChanged

		/// <summary>
		/// VelvivelWrapper の状態が変化したときに発生します。
		/// </summary>
		public event VelvivelWrapperStateChangedEventHandler StateChanged;

		#endregion

		/// <summary>
		/// Default struct equality compares both fields, so a request and its reply map to the same
		/// entry in both dictionaries.
		/// </summary>
		private struct responseKey
		{
			private byte Command;
			private byte Sequence;

			public responseKey (byte command, byte sequence)
			{
				this.Command = command;
				this.Sequence = sequence;
			}

			public responseKey (VelvivelCommandData data)
			{
				this.Command = data.CommandCode;
				this.Sequence = data.Sequence;
			}
		}

		private System.ComponentModel.BackgroundWorker bgwReceive;

		#endregion





		#region Component Designer generated code
	
		private void InitializeComponent ()
		{
			this.bgwReceive = new System.ComponentModel.BackgroundWorker ();
			this.communicator = new VelvivelCommunicator ();
		}
	
		#endregion

		volatile VelvivelCommunicator communicator;
		VelvivelCommunicationEventHandler eventConnected;
		VelvivelCommunicationEventHandler eventDisconnected;
		VelvivelCommunicationDataEventHandler eventDataReceived;
		private List<byte[]> lastTagData = new List<byte[]> ();
		
		private bool lastTagIsUID;
		
		private byte sequence = 0xff;

		private void communicator_DataReceived (VelvivelCommunicator obj, Object data)
		{
			// Each received item is handled on its own new thread, so the communicator callback
			// returns at once. Handlers for separate items may run in any order.
			var receiveThread = new Thread (() => {
				if (data is VelvivelTagData) {
					// Tag 情報を受信した
					var tag = data as VelvivelTagData;
					if (tag.StatusCode != 0x00) {
						TagErrorCodes? ec = null;
						// Status 0x10 with exactly one parameter byte that TagErrorCodes defines
						// reports that byte as the error. Any other status maps to 0x1000 plus the
						// status, so status 0x05 gives 0x1005, whether or not the enum names it.
						if ((tag.StatusCode == 0x10) && (tag.Parameter.Count() == 1) && Enum.IsDefined (typeof(TagErrorCodes), (int)tag.Parameter [0]))
							ec = (TagErrorCodes)tag.Parameter [0];
						else
							try {
								ec = (TagErrorCodes)0x1000 + tag.StatusCode;
							} catch (Exception) {
							}
						this.OnTagErrorReceived (ec, tag);
					} else {
						try {
							// If building the tag list throws, the tag is reported as UnknownError
							// instead of as data.
							this.LastTagData = tag.getTagList ();
							this.LastTagIsUID = (tag.CommandCode == UID_TAG_CODE);
							this.OnTagDataReceived (tag);
						} catch (Exception) {
							this.OnTagErrorReceived (TagErrorCodes.UnknownError, tag);
						}
					}
				} else if (data is VelvivelCommandResponseData) {
					// レスポンスを受信した
					var response = data as VelvivelCommandResponseData;
					var key = new responseKey (response);
					responseLockHash.GetOrAdd (key, k => new object ());
					// The reply is stored and waiters are pulsed under the same per-key lock the
					// sender waits on.
					lock (responseLockHash [key]) {
						responseDataHash [key] = response;
						Monitor.PulseAll (responseLockHash [key]);
					}
				}
			});
			receiveThread.Start ();
		}
	
		private void causeStateChanged ()
		{
			// Events are raised on a new thread, so handlers never run on the caller's thread and
			// UI code must marshal.
			var causeThread = new Thread (() => {
				if (StateChanged != null)
					StateChanged (this);
				this.causePropertyChanged ("IsStarted");
				this.causePropertyChanged ("IsConnected");
			});
			causeThread.Start ();
		}

		private void communicator_Disconnected (VelvivelCommunicator obj)
		{
			this.causeStateChanged ();
		}

		private void communicator_Connected (VelvivelCommunicator obj)
		{
			this.causeStateChanged ();
		}
	
		private void OnTagErrorReceived (TagErrorCodes? ec, VelvivelTagData tag)
		{
			if (TagErrorRecieved != null)
				TagErrorRecieved (this, ec, tag.CommandCode == UID_TAG_CODE);
		}
	
		private void OnTagDataReceived (VelvivelTagData tag)
		{
			if (TagDataRecieved != null)
				TagDataRecieved (this, tag.getTagList (), tag.CommandCode == UID_TAG_CODE);
		}
	}
}
