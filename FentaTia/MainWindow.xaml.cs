/*
 * Main window of a WPF tool that drives a reader device through a VelvivelWrapper taken from the
 * window's resources. A user picks a serial port and connects, and the wrapper's StateChanged
 * event switches the connection panels. On connect it starts two cancellable background workers,
 * one for hardware details and one for hourly battery polling, and on disconnect it cancels them.
 * Tag data and tag errors from the wrapper are pushed onto the UI thread into a log list with the
 * newest entry first. Device, behavior and RF commands run on a fresh BackgroundWorker through
 * runCommand, which can show a modal progress window; dialogs marshal back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Threading;
using SolviLia;

namespace FentaTia {
	public partial class MainWindow : Window {
		private const string LICENSE_KEY = "YOUR_LICENSE_KEY";

		/// <summary>
		/// Shared wrapper instance found by the "Velvivel" resource key; all device calls and state
		/// checks go through it.
		/// </summary>
		private VelvivelWrapper velvivel;

		/// <summary>
		/// Bound as the port combo's ItemsSource, so refilling it in place updates the dropdown.
		/// </summary>
		private ObservableCollection<string> comPorts = new ObservableCollection<string>();
		private BehaviorAdapter behaviorAdapter;
		private HardwareInfoAdapter hardwareInfoAdapter;
		private BatteryPowerAdapter batteryPowerAdapter;
		private TagLogAdapter tagLogAdapter;
		/// <summary>
		/// WorkerSupportsCancellation must be true, or CancelAsync on disconnect throws
		/// InvalidOperationException.
		/// </summary>
		private BackgroundWorker bgwBattery = new BackgroundWorker() { WorkerSupportsCancellation = true };
		private BackgroundWorker bgwHardware = new BackgroundWorker() { WorkerSupportsCancellation = true };
		/// <summary>
		/// Filled in the constructor; used both for the clear-all button and for the binding-error
		/// check before sending a behavior.
		/// </summary>
		private Control[] behaviorInputs;
		/// <summary>
		/// Non-null only while a progress window is open, which keeps showProgress from opening a
		/// second one.
		/// </summary>
		private Progress progress;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MainWindow() {
			InitializeComponent();

			// リードメソッド非表示
			RowReadMethod.Height = new GridLength(0);
			// The read-method row is collapsed to height zero and its combo and clear button
			// hidden, so that setting cannot be edited from this window.
			comboBehaviorReadMethod.Visibility = System.Windows.Visibility.Hidden;
			buttonClearReadMethod.Visibility = System.Windows.Visibility.Hidden;

			// 接続用 com port 取得
			comboComPorts.ItemsSource = comPorts;
			initComPorts();

			// Velvivel 初期化
			velvivel = FindResource("Velvivel") as VelvivelWrapper;
			velvivel.LicenseKey = LICENSE_KEY;
			velvivel.StateChanged += new VelvivelWrapperStateChangedEventHandler(velvivel_StateChanged);
			velvivel.TagDataRecieved += new TagDataEventHandler(velvivel_TagDataRecieved);
			velvivel.TagErrorRecieved += new TagErrorEventHandler(velvivel_TagErrorRecieved);
			textConnecting.Visibility = System.Windows.Visibility.Hidden;
			textDisconnected.Visibility = System.Windows.Visibility.Visible;
			// Commands stay disabled until velvivel_StateChanged reports connected and started.
			gridIfConnected.IsEnabled = false;

			bgwBattery.DoWork += new DoWorkEventHandler(bgwBattery_DoWork);
			bgwHardware.DoWork += new DoWorkEventHandler(bgwHardware_DoWork);

			behaviorAdapter = FindResource("BehaviorAdapter") as BehaviorAdapter;
			hardwareInfoAdapter = FindResource("HardwareInfoAdapter") as HardwareInfoAdapter;
			batteryPowerAdapter = FindResource("BatteryPowerAdapter") as BatteryPowerAdapter;
			tagLogAdapter = dataGridTagLog.DataContext as TagLogAdapter;

			// Each entry is also the Tag of its own clear button, as read by
			// buttonBehaviorClear_Click.
			behaviorInputs = new Control[] {
				comboBehaviorReadArea,
				comboBehaviorReadInterval,
				comboBehaviorReadMethod,
				comboBehaviorTagUnreadSpan,
				comboBehaviorVibrateSpan,
				textboxBehaviorReadBlockCount,
				textboxBehaviorReadIndex,
			};
		}

		/// <summary>
		/// ハードウェア情報取得処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bgwHardware_DoWork(object sender,DoWorkEventArgs e) {
			
			BackgroundWorker worker = sender as BackgroundWorker;

			// Polls once a second until connected; a cancel while waiting ends the worker without
			// touching the display.
			while (!velvivel.IsConnected) {
				if (worker.CancellationPending) return;
				System.Threading.Thread.Sleep(1000);
			}

			string hardwareName = null;
			byte[] deviceAddress = null;
			string firmwareVersion = null;

			// リトライ５回
			for (int i = 0; i < 5 && hardwareName == null; i++) {
				if (worker.CancellationPending) return;
				try {
					hardwareName = velvivel.GetHardwareName();
				} catch (Exception) {
					System.Threading.Thread.Sleep(1000);
				}
			}
			for (int i = 0; i < 5 && deviceAddress == null; i++) {
				if (worker.CancellationPending) return;
				try {
					deviceAddress = velvivel.GetDeviceAddress();
				} catch (Exception) {
					System.Threading.Thread.Sleep(1000);
				}
			}
			for (int i = 0; i < 5 && firmwareVersion == null; i++) {
				if (worker.CancellationPending) return;
				try {
					firmwareVersion = velvivel.GetFirmwareVersion();
				} catch (Exception) {
					System.Threading.Thread.Sleep(1000);
				}
			}

			// BeginInvoke queues the adapter update on the UI thread, since the adapters feed
			// bindings.
			this.Dispatcher.BeginInvoke((Action)(() => {
				hardwareInfoAdapter.HardwareName = hardwareName;
				// Bytes become hyphen-separated hex pairs, for example {0x0A, 0x1B} gives "0A-1B";
				// null stays null.
				hardwareInfoAdapter.DeviceAddress = deviceAddress != null ? BitConverter.ToString(deviceAddress).ToUpper() : null;
				hardwareInfoAdapter.FirmwareVersion = firmwareVersion;
			}));
		}

		/// <summary>
		/// バッテリ情報取得処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bgwBattery_DoWork(object sender,DoWorkEventArgs e) {

			BackgroundWorker worker = sender as BackgroundWorker;
			// 初期化
			setBattery(null);
			// Starting at Now makes the first poll run on the first pass of the loop.
			DateTime nextTime = DateTime.Now;
			while (!worker.CancellationPending) {
				if (nextTime <= DateTime.Now) {
					// 次の取得予定時間は一時間後
					nextTime = DateTime.Now.AddHours(1);
					// nextTime has already moved forward, so if the device is not connected when a
					// poll is due, the next attempt comes an hour later.
					if (velvivel.IsConnected) {
						BatteryPowers batteryPower;
						try {
							// バッテリ取得
							batteryPower = velvivel.GetBatteryPower();
							// 画面に設定
							setBattery(batteryPower);
						} catch (Exception) {
							// 取得失敗
							setBattery(null);
						}
					}
				}
				// 0.5秒に一回、処理中断確認
				System.Threading.Thread.Sleep(500);
			}
		}

		/// <summary>
		/// バッテリ情報セット
		/// </summary>
		/// <param name="bp"></param>
		private void setBattery(BatteryPowers? bp) {
			// A null value clears the battery display; BeginInvoke lets the worker go on without
			// waiting for the UI.
			this.Dispatcher.BeginInvoke((Action)(() => {
				batteryPowerAdapter.BatteryPower = bp;
			}));
		}

		/// <summary>
		/// タグ読み込みイベント
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="tagData"></param>
		/// <param name="isUID"></param>
		private void velvivel_TagDataRecieved(object obj,List<byte[]> tagData,bool isUID) {

			// Select is lazy, so each TagLog, including its ReceivedDateTime, is built only when
			// the UI thread enumerates it in addTagLog.
			var list = tagData.Select(d => {
				return new TagLog() {
					Data = d,
					IsUID = isUID,
					ReceivedDateTime = DateTime.Now,
				};
			});

			addTagLog(list);
		}

		/// <summary>
		/// タグログ情報追加
		/// </summary>
		/// <param name="list"></param>
		private void addTagLog(IEnumerable<TagLog> list) {
			// 画面に追加
			this.Dispatcher.BeginInvoke((Action<IEnumerable<TagLog>>)((tl) => {
				var tla = dataGridTagLog.DataContext as TagLogAdapter;
				foreach (var t in tl) {
					// Inserting each at index 0 puts the newest at the top, but reverses a batch:
					// entries A then B end up as B above A.
					tla.TagLogList.Insert(0, t);
				}
			}),list);
		}

		/// <summary>
		/// タグエラーイベント
		/// </summary>
		/// <param name="obj"></param>
		/// <param name="code"></param>
		/// <param name="isUID"></param>
		private void velvivel_TagErrorRecieved(object obj,TagErrorCodes? code,bool isUID) {
			// タグ読み込みログの追加 (データはnullで、エラーを表示する)
			var tl = new TagLog() {
				IsError = true,
				Code = code,
				IsUID = isUID,
				ReceivedDateTime = DateTime.Now,
			};
			// 画面に追加
			addTagLog(new TagLog[] {tl});
		}

		/// <summary>
		/// Tecco状態変更イベント
		/// </summary>
		/// <param name="obj"></param>
		private void velvivel_StateChanged(object obj) {

			// Invoke blocks until the panels are updated. Started and connected hides the connect
			// panel and enables commands; started but not connected shows the connecting text;
			// neither shows the disconnected text.
			this.Dispatcher.Invoke((Action)(() => {
				gridConnectInfo.Visibility = (velvivel.IsConnected && velvivel.IsStarted) ? Visibility.Hidden : Visibility.Visible;
				textConnecting.Visibility = (!velvivel.IsConnected && velvivel.IsStarted) ? Visibility.Visible : Visibility.Hidden;
				textDisconnected.Visibility = (!velvivel.IsConnected && !velvivel.IsStarted) ? Visibility.Visible : Visibility.Hidden;
				gridIfConnected.IsEnabled = (velvivel.IsConnected && velvivel.IsStarted);
			}));

			if (velvivel.IsConnected) {
				// Clears data from the previous connection before the workers and getBehavior fill
				// it in again.
				batteryPowerAdapter.BatteryPower = null;
				behaviorAdapter.Behavior = new Behavior();
				hardwareInfoAdapter.clear();
				// A BackgroundWorker throws if RunWorkerAsync is called while it is busy, so each
				// worker is only started when idle. A worker still cancelled by a disconnect a moment
				// ago is waited for first, so that it is started again.
				while ((bgwBattery.IsBusy && bgwBattery.CancellationPending) || (bgwHardware.IsBusy && bgwHardware.CancellationPending)) {
					System.Threading.Thread.Sleep(100);
				}
				if (!bgwBattery.IsBusy) {
					bgwBattery.RunWorkerAsync();
				}
				if (!bgwHardware.IsBusy) {
					bgwHardware.RunWorkerAsync();
				}
				// false runs the fetch with no progress window and no message on failure.
				getBehavior(false);
			} else if (!velvivel.IsConnected) {
				// Cancellation is only requested; each worker sees CancellationPending at its next
				// check and returns.
				if (bgwBattery.IsBusy) {
					bgwBattery.CancelAsync();
				}
				if (bgwHardware.IsBusy) {
					bgwHardware.CancelAsync();
				}
			}
		}

		/// <summary>
		/// ポート情報セット
		/// </summary>
		private void initComPorts() {
			comPorts.Clear();
			// Runs on every press of the port combo, so ports attached after start appear.
			foreach (var port in SerialPort.GetPortNames()) {
				comPorts.Add(port);
			}
		}

		private void comboComPorts_PreviewMouseDown(object sender,MouseButtonEventArgs e) {
			initComPorts();
		}

		/// <summary>
		/// velvivel 接続
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonConnect_Click(object sender,RoutedEventArgs e) {
			// SelectedValue is null when nothing is chosen, and Start is then skipped; the UI
			// changes later through StateChanged.
			velvivel.PortName = comboComPorts.SelectedValue as string;
			if (!string.IsNullOrEmpty(velvivel.PortName)) {
				try {
					velvivel.Start();
				} catch (Exception ex) {
					showErrorMessageBox(ex.Message);
				}
			}
		}

		/// <summary>
		/// velvivel 切断
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonDisconnect_Click(object sender,RoutedEventArgs e) {
			velvivel.Stop();
		}

		/// <summary>
		/// コマンド実行の非同期実行
		/// </summary>
		/// <param name="action"></param>
		private void runCommand(Action action) {
			// Commands started from buttons show the progress window by default.
			runCommand(action,true);
		}

		private void runCommand(Action action,bool isProgress) {
			// A new worker per call, so several commands can be in flight at once, unlike the two
			// long-lived workers.
			BackgroundWorker bgw = new BackgroundWorker();
			bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
			bgw.RunWorkerAsync(new runCommandAction(action,isProgress));
		}

		private void bgw_DoWork(object sender,DoWorkEventArgs e) {
			// Runs on a pool thread; the action and its progress flag arrive together as the
			// single RunWorkerAsync argument.
			runCommandAction action = e.Argument as runCommandAction;
			if (action.IsProgress)
				showProgress();
			action.Action.Invoke();
			if (action.IsProgress)
				hideProgress();
		}

		private void showProgress() {
			// This check runs on the worker thread, before the dispatched call creates the window.
			if (progress == null) {
				this.Dispatcher.Invoke((Action)(() => {
					progress = new Progress() {
						Owner = this
					};
					// Disabling the owner blocks further clicks until hideProgress re-enables it;
					// Activate keeps focus on the main window.
					this.IsEnabled = false;
					progress.Show();
					Activate();
				}));
			}
		}

		private void hideProgress() {
			if (progress != null) {
				this.Dispatcher.Invoke((Action)(() => {
					// IsClosable is set before Close so that the progress window lets itself be
					// closed.
					progress.IsClosable = true;
					progress.Close();
					this.IsEnabled = true;
				}));
				progress = null;
			}
		}

		/// <summary>
		/// メッセージボックスの表示
		/// </summary>
		/// <param name="text"></param>
		private void showMessageBox(string text) {
			// Uses the error box with the general message title from the resources.
			showErrorMessageBox(text,FentaTia.Properties.Resources.MessageTitle);
		}

		/// <summary>
		/// エラーメッセージボックスの表示
		/// </summary>
		/// <param name="text"></param>
		/// <param name="title"></param>
		private void showErrorMessageBox(string text,string title) {

			// From a worker thread, Invoke re-enters this method on the UI thread and blocks the
			// caller until the dialog is closed.
			if (!CheckAccess()) {
				Dispatcher.Invoke((Action)(() => {
					showErrorMessageBox(text,title);
				}));
				return;
			}

			var msg = new ErrorMessageBox();
			msg.Message = text;
			msg.Owner = this;
			if (title != null)
				msg.Title = title;
			msg.ShowDialog();
		}

		/// <summary>
		/// エラーメッセージボックス表示
		/// </summary>
		/// <param name="text"></param>
		private void showErrorMessageBox(string text) {
			showErrorMessageBox(text,null);
		}

		/// <summary>
		/// 確認ダイアログの表示
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		private bool showConfirmMessageBox(string text) {
			if (!CheckAccess()) {
				bool? ret = null;
				Dispatcher.Invoke((Action)(() => {
					ret = showConfirmMessageBox(text);
				}));
				// ret stays null only if the dispatched call never set it; a missing answer counts
				// as a no.
				return ret ?? false;
			}

			var msg = new ConfirmMessageBox();
			msg.Message = text;
			msg.Owner = this;
			var result = msg.ShowDialog();

			// ShowDialog returns null or false when the dialog closes without confirmation; both
			// give false.
			return result ?? false;
		}

		/// <summary>
		/// デバイス制御実行ボタンクリックイベント
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonExecDevice_Click(object sender,RoutedEventArgs e) {
			// Builds a flag set from the check boxes, for example both checked gives Vibrator |
			// LED; none checked gives 0 and nothing is sent.
			Devices dev = (checkVibrator.IsChecked.GetValueOrDefault() ? Devices.Vibrator : 0)
			| (checkLED.IsChecked.GetValueOrDefault() ? Devices.LED : 0);

			if (dev != 0) {
				// Selected values are cast to int here and narrowed to byte in the call.
				int runTime = (int)comboRunTime.SelectedValue;
				int waitTime = (int)comboWaitTime.SelectedValue;
				int loop = (int)comboLoopCount.SelectedValue;
				runCommand(() => {
					try {
						// After sending, the worker sleeps (runTime + waitTime) * loop * 100 ms;
						// for example 10, 5 and 3 give 4500 ms, keeping the progress window open
						// for the whole run.
						velvivel.RunDevice(dev,(byte)runTime,(byte)waitTime,(byte)loop);
						// 終了まで待つ
						System.Threading.Thread.Sleep((runTime + waitTime) * loop * 100);
					} catch (Exception ex) {
						showErrorMessageBox(ex.Message);
					}
				});
			}
		}

		/// <summary>
		/// Window close イベント
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Window_Closed(object sender,EventArgs e) {
			// Stops the wrapper only when it was started, so closing without connecting makes no
			// device call.
			if (velvivel.IsStarted) {
				velvivel.Stop();
			}
		}

		private void Window_Loaded(object sender,RoutedEventArgs e) {
			gridConnectInfo.Visibility = System.Windows.Visibility.Visible;
		}

		/// <summary>
		/// 動作状態クリアボタン処理
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonBehaviorClear_Click(object sender,RoutedEventArgs e) {
			Button b = sender as Button;
			// The button's Tag names the input it clears; a Tag that is not a Control is ignored.
			clearBehavior(b.Tag as Control);
		}

		private void clearBehavior(Control b) {
			if (b != null) {
				// -1 clears the combo selection. The TextBox source is pushed at once with
				// UpdateSource, since a TextBox Text binding normally updates only on lost focus.
				if (b is ComboBox) {
					(b as ComboBox).SelectedIndex = -1;
				} else if (b is TextBox) {
					(b as TextBox).Text = string.Empty;
					(b as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
				}
			}
		}

		/// <summary>
		/// 動作状態すべてクリアボタン
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonBehaviorAllClear_Click(object sender,RoutedEventArgs e) {

			foreach (var input in behaviorInputs) {
				clearBehavior(input);
			}
		}

		private void buttonBehaviorGet_Click(object sender,RoutedEventArgs e) {
			getBehavior(true);
		}

		/// <summary>
		/// Behavior 情報取得
		/// </summary>
		/// <param name="isMessage">メッセージ表示有無</param>
		private void getBehavior(bool isMessage) {
			// isMessage also chooses the progress window, so fetches on connect or tab change show
			// neither progress nor errors.
			runCommand(() => {
				try {
					var behavior = velvivel.GetBehavior();
					this.Dispatcher.BeginInvoke((Action)(() => {
						behaviorAdapter.Behavior = behavior;
					}));
				} catch (Exception ex) {
					if (isMessage) {
						showMessageBox(ex.Message);
					}
				}
			},isMessage);
		}

		private void tabControl1_SelectionChanged(object sender,SelectionChangedEventArgs e) {
			TabControl t = sender as TabControl;
			// Refreshes the behavior tab from the device each time it is chosen, but only while
			// connected.
			if (t != null && t.SelectedItem == tabBehavior) {
				if (velvivel.IsConnected) {
					getBehavior(false);
				}
			}
		}

		/// <summary>
		/// behavior 更新
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonExecBehavior_Click(object sender,RoutedEventArgs e) {

			// First rejects input whose bindings report validation errors, then lets the adapter's
			// own Validate throw a readable message.
			var isValid = behaviorInputs.All(t => !Validation.GetHasError(t));

			if (!isValid) {
				showErrorMessageBox("入力項目に誤りがあります。");
				return;
			}
			try {
				behaviorAdapter.Validate();
			} catch (Exception ex) {
				showErrorMessageBox(ex.Message);
				return;
			}

			// 処理実行
			runCommand(() => {
				try {
					// behavior 更新
					velvivel.SetBehavior(behaviorAdapter.RequestBehavior);

					// behavior 取得してセットし直す
					var behavior = velvivel.GetBehavior();
					this.Dispatcher.BeginInvoke((Action)(() => {
						behaviorAdapter.Behavior = behavior;
					}));
				} catch (Exception ex) {
					showErrorMessageBox(ex.Message);
				}
			});
		}

		/// <summary>
		/// behavior 初期化ボタン
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonInitBehavior_Click(object sender,RoutedEventArgs e) {
			// 警告
			var ret = showConfirmMessageBox(FentaTia.Properties.Resources.InitBehaviorConfirm);
			// Nothing is sent unless the user confirms the dialog.
			if (ret) {
				runCommand(() => {
					try {
						velvivel.InitBehavior();
						showMessageBox(FentaTia.Properties.Resources.InitBehaviorCompleted);
					} catch (Exception ex) {
						showErrorMessageBox(ex.Message);
					}
				});
			}
		}

		/// <summary>
		/// RF ON
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonRFON_Click(object sender,RoutedEventArgs e) {
			runCommand(() => {
				try {
					velvivel.EnableRF();
					showMessageBox(FentaTia.Properties.Resources.RFONCompleted);
				} catch (Exception ex) {
					showErrorMessageBox(ex.Message);
				}
			});
		}

		/// <summary>
		/// RF OFF
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void buttonRFOFF_Click(object sender,RoutedEventArgs e) {
			runCommand(() => {
				try {
					velvivel.DisableRF();
					showMessageBox(FentaTia.Properties.Resources.RFOFFCompleted);
				} catch (Exception ex) {
					showErrorMessageBox(ex.Message);
				}
			});
		}

		private void buttonTagLogClear_Click(object sender,RoutedEventArgs e) {
			// Clears only the log list shown in the grid; no device call is made.
			tagLogAdapter.TagLogList.Clear();
		}

		/// <summary>
		/// 非同期用クラス
		/// </summary>
		private class runCommandAction {
			public Action Action {
				get;
				set;
			}
			public bool IsProgress {
				get;
				set;
			}
			public runCommandAction(Action action,bool isProgress) {
				this.Action = action;
				this.IsProgress = isProgress;
			}
		}
	}
}
