/*
 * Drives one channel through K02PMCDriver from a WPF user control. The parent binds DevId and Ch,
 * the XAML binds to the speed, pulse and counter properties here, and each button or menu handler
 * passes those values to driver calls. Every handler runs its driver work inside CheckProcess,
 * which turns the listed driver-side exceptions into a bubbling DriverErrorRaised event. Every
 * setting and start call first asks CheckBusyStatus and quietly does nothing while the channel
 * reports busy; reads and the stop call skip that check. Most setters clamp their value into range
 * before notifying bindings through PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace K02pmcSample
{
	/// <summary>
	/// K02pmcChannelControl.xaml の相互作用ロジック
	/// </summary>
	public partial class K02pmcChannelControl : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// These are registered as dependency properties so the hosting window can bind which
		/// device and channel this control addresses; every driver call reads them at the moment it
		/// runs.
		/// </summary>
		public static readonly DependencyProperty DevIdProperty =
			DependencyProperty.Register("DevId", typeof(short), typeof(K02pmcChannelControl));
		public static readonly DependencyProperty ChProperty =
			DependencyProperty.Register("Ch", typeof(sbyte), typeof(K02pmcChannelControl));

		public short DevId
		{
			get { return (short)GetValue(DevIdProperty); }
			set { SetValue(DevIdProperty, value); }
		}
		public sbyte Ch
		{
			get { return (sbyte)GetValue(ChProperty); }
			set { SetValue(ChProperty, value); }
		}

		#region ** 内部プロパティー **

		/// <summary>
		/// PropertyChangedを実装
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// 全てのプロパティー変更通知処理
		/// </summary>
		private void UpdateProperty(string name)
		{
			// PropertyChangedの呼び出し
			if (PropertyChanged != null)
			{
				// Raised with the property name so that WPF bindings to this control re-read that
				// one property.
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		private short _InitialSpeed;
		public short InitialSpeed
		{
			get { return _InitialSpeed; }
			set
			{
				// Out-of-range input is clamped rather than rejected: setting 0 stores 1 and
				// setting 9000 stores 8191, and the notification still fires, so the bound display
				// shows the clamped value.
				_InitialSpeed = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("InitialSpeed");
			}
		}
		private short _ConstSpeed;
		public short ConstSpeed
		{
			get { return _ConstSpeed; }
			set
			{
				_ConstSpeed = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("ConstSpeed");
			}
		}
		private short _AccRate;
		public short AccRate
		{
			get { return _AccRate; }
			set
			{
				_AccRate = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("AccRate");
			}
		}
		private short _FreqRange;
		public short FreqRange
		{
			get { return _FreqRange; }
			set
			{
				_FreqRange = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("FreqRange");
			}
		}
		/// <summary>
		/// The _Read properties hold values read back from the driver and go through the same 1 to
		/// 8191 clamp, so a read-back of 0 is displayed as 1.
		/// </summary>
		private short _InitialSpeed_Read;
		public short InitialSpeed_Read
		{
			get { return _InitialSpeed_Read; }
			set
			{
				_InitialSpeed_Read = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("InitialSpeed_Read");
			}
		}
		private short _ConstSpeed_Read;
		public short ConstSpeed_Read
		{
			get { return _ConstSpeed_Read; }
			set
			{
				_ConstSpeed_Read = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("ConstSpeed_Read");
			}
		}
		private short _AccRate_Read;
		public short AccRate_Read
		{
			get { return _AccRate_Read; }
			set
			{
				_AccRate_Read = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("AccRate_Read");
			}

		}
		private short _FreqRange_Read;
		public short FreqRange_Read
		{
			get { return _FreqRange_Read; }
			set
			{
				_FreqRange_Read = CheckValueRange<short>(value, 1, 8191);
				UpdateProperty("FreqRange_Read");
			}
		}
		private uint _SlowDown;
		public uint SlowDown
		{
			get { return _SlowDown; }
			set
			{
				// The lower bound is 1, so the constructor's SlowDown = 0 actually stores 1.
				_SlowDown = CheckValueRange<uint>(value, 1, uint.MaxValue);
				UpdateProperty("SlowDown");
			}
		}
		private int _PulseCount;
		public int PulseCount
		{
			get { return _PulseCount; }
			set
			{
				// No clamping here: any int, including a negative one, is stored and later sent to
				// Set_AddrCounter as is.
				_PulseCount = value;
				UpdateProperty("PulseCount");
			}
		}
		private int _PulseCount_Read;
		public int PulseCount_Read
		{
			get { return _PulseCount_Read; }
			set
			{
				_PulseCount_Read = value;
				UpdateProperty("PulseCount_Read");
			}
		}
		private uint _OutputPulse;
		public uint OutputPulse
		{
			get { return _OutputPulse; }
			set
			{
				// Clamped to at least 1, so Start_Control never receives 0 from this property.
				_OutputPulse = CheckValueRange<uint>(value, 1, uint.MaxValue);
				UpdateProperty("OutputPulse");
			}
		}

		/// <summary>
		/// Generic clamp over IComparable: it returns max when the value is above it, min when
		/// below, else the value unchanged; with min 1 and max 8191, 5 stays 5 and -3 becomes 1.
		/// </summary>
		private T CheckValueRange<T>(T value, T min, T max) 
			where T : IComparable
		{
			if (value.CompareTo(max) > 0) return max;
			if (value.CompareTo(min) < 0) return min;
			return value;
		}

		#endregion


		#region ** カスタムイベントの実装 **
		/// <summary>
		/// カスタムイベントの実装
		/// </summary>
		/// <remarks>
		/// DriverErrorRaisedを実装しています。
		/// </remarks>
		public event RoutedEventHandler DriverErrorRaised
		{
			// Handlers added through this CLR event go into the element's routed-event handler
			// store via AddHandler, not into a delegate field.
			add { this.AddHandler(DriverErrorRaisedEvent, value); }
			remove { this.RemoveHandler(DriverErrorRaisedEvent, value); }
		}
		public delegate void DriverErrorRaisedEventHandler(object sender, DriverErrorRaisedEventArgs e);
		/// <summary>
		/// Registered with the Bubble strategy, so an ancestor such as the window can catch errors
		/// from every channel control with one handler on itself; the delegate type lets handlers
		/// read DevId and CanNotContinue.
		/// </summary>
		public static readonly RoutedEvent DriverErrorRaisedEvent =
			EventManager.RegisterRoutedEvent(
				"DriverErrorRaised", RoutingStrategy.Bubble,
				typeof(DriverErrorRaisedEventHandler), typeof(K02pmcChannelControl));

		private void RaiseDriverErrorRaised(string msg, bool cantContinue)
		{
			// Stamps the current DevId into the args so a shared handler can tell which device the
			// failure came from.
			this.RaiseEvent(new DriverErrorRaisedEventArgs(DriverErrorRaisedEvent, DevId, msg, cantContinue));
		}
		#endregion

		#region ** イベントのtryを含めた共通処理 **
		/// <summary>
		/// Runs a handler body and maps driver-side failures to DriverErrorRaised: an IO error, a
		/// missing DLL or a missing entry point is reported as unable to continue, while
		/// ArgumentException is reported as recoverable. Any other exception type is not caught
		/// here and propagates out of the event handler.
		/// </summary>
		private void CheckProcess(Action process){
			try
			{
				process();
			}
			catch (System.IO.IOException ex)
			{
				RaiseDriverErrorRaised(ex.Message, true);
			}
			catch (ArgumentException ex)
			{
				RaiseDriverErrorRaised(ex.Message, false);
			}
			catch (DllNotFoundException ex)
			{
				RaiseDriverErrorRaised(ex.Message, true);
			}
			catch (EntryPointNotFoundException ex)
			{
				RaiseDriverErrorRaised(ex.Message, true);
			}
		}
		#endregion

		#region ** 初期化 **

		public K02pmcChannelControl()
		{
			InitializeComponent();
			
			// The defaults go through the clamping setters, so each one is already in range and
			// has raised PropertyChanged before DataContext is assigned below.
			InitialSpeed = 100;
			ConstSpeed = 1000;
			AccRate = 1000;
			FreqRange = 50;
			InitialSpeed_Read = 100;
			ConstSpeed_Read = 1000;
			AccRate_Read = 1000;
			FreqRange_Read = 50;
			SlowDown = 0;
			PulseCount = 0;
			PulseCount_Read = 0;
			OutputPulse = 1;

			// DataContext is set after the defaults so the bindings read the values above. It is
			// set on the content, not the root, so that the parent's DevId binding on this control
			// still resolves against the parent.
			((FrameworkElement)this.Content).DataContext = this;
		}
		#endregion

		#region ** ボタンイベント処理 **

		/// <summary>
		/// ＰＭＣのステータスフラグをみてBusyかどうか検査します。(LIMIT_STATUSのBUSY)
		/// </summary>
		/// <returns>
		/// trueはBusyです。falseはBusyではありません。
		/// </returns>
		public bool CheckBusyStatus()
		{
			// IsEnabledがfalseなら制御しない
			if (!IsEnabled) return false;

			// Busyフラグを検査
			short LIMIT_STATUS;
			// When IsEnabled is false the method returns before this call, so callers treat a
			// disabled control as not busy. Otherwise bit 12 (value 4096) of the status word is
			// the busy flag tested on the next line.
			K02PMCDriver.Get_LimitStatus(DevId, Ch, out LIMIT_STATUS);
			return (LIMIT_STATUS & 4096) != 0;
		}

		/// <summary>
		/// 運転データ値をセットボタンが押された時の処理
		/// </summary>
		private void btnSetExec_Clicked(object sender, RoutedEventArgs e)
		{
			CheckProcess(() =>
			{ 
				// The write is skipped silently while busy; no error event is raised, so the
				// button has no effect until the busy flag clears.
				if(CheckBusyStatus()) return;
				K02PMCDriver.Set_Exec(DevId, Ch, InitialSpeed, ConstSpeed, AccRate, FreqRange);
			});
		}

		/// <summary>
		/// 運転データ値を読むボタンが押された時の処理
		/// </summary>
		private void btnGetPmcStatus_Clicked(object sender, RoutedEventArgs e)
		{
			// Reads the four operating values back without a busy check and assigns them to the
			// _Read properties, whose setters clamp the values and notify the bound display.
			CheckProcess(() => {
				short initialSpeed, constSpeed, accRate, freqRange;
				K02PMCDriver.Get_PmcStatus(DevId, Ch, out initialSpeed, out constSpeed, out accRate, out freqRange);
				InitialSpeed_Read = initialSpeed;
				ConstSpeed_Read = constSpeed;
				AccRate_Read = accRate;
				FreqRange_Read = freqRange;
			});
		}


		/// <summary>
		/// パルス出力方法ラジオボタンがをクリックされた時の処理
		/// </summary>
		private void rbPulseOutputMode_Clicked(object sender, RoutedEventArgs e)
		{
			CheckProcess(() =>
			{
				if (CheckBusyStatus()) return;

				// Mode 1 is sent for any sender other than rb2Pulse, which sends 0, or rb2Phase,
				// which sends 2.
				sbyte pModeParam = 1;
				if (sender.Equals(rb2Pulse)) pModeParam = 0;
				else if (sender.Equals(rb2Phase)) pModeParam = 2;

				K02PMCDriver.Sel_Pout(DevId, Ch, pModeParam);
			});
		}

		/// <summary>
		/// スローダウンチェックボタンが押された時の処理
		/// </summary>
		private void cbSlowDown_Clicked(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb == null) return;

			CheckProcess(() =>
			{
				// By the time Click fires, the CheckBox has already toggled, so when busy the
				// toggle is undone and the box keeps showing the state last sent; otherwise the
				// new state goes out as 1 or 0 together with SlowDown.
				if (CheckBusyStatus()) { cb.IsChecked = !cb.IsChecked; return; }

				K02PMCDriver.Set_Slowdown(DevId, Ch, cb.IsChecked.Value ? (sbyte)1 : (sbyte)0, SlowDown);
			});
		}

		/// <summary>
		/// プルダウンメニューで勝手に値が変わらないようにする
		/// </summary>
		private void cbPullDownMenuStyle_SelectionChanged(
			object sender, SelectionChangedEventArgs e)
		{
			// Forces index 0 back after any selection change. Reassigning SelectedIndex raises
			// SelectionChanged again, but that second call sees index 0 and does nothing, so there
			// is no loop.
			if (((ComboBox)sender).SelectedIndex != 0) ((ComboBox)sender).SelectedIndex = 0;
		}

		/// <summary>
		/// リミットプルダウンがに書き込み閉まった時の処理
		/// </summary>
		private void cbLimitSwitchSettings_DropDownClosed(object sender, EventArgs e)
		{
			CheckProcess(() =>
			{
				if (CheckBusyStatus()) return;

				// Builds a 10-bit mode word with one bit per combo box, B0 to B9, set when that
				// box's SelectedIndex is not 0; for example B0 at index 1 and B3 at index 2, with
				// the rest at 0, gives 1 + 8 = 9.
				short limitmodeValue =
					(short)(cbLimitSwitchB0.SelectedIndex == 0 ? 0 : 1);

				limitmodeValue += (short)(cbLimitSwitchB1.SelectedIndex != 0 ? 2 : 0);
				limitmodeValue += (short)(cbLimitSwitchB2.SelectedIndex != 0 ? 4 : 0);
				limitmodeValue += (short)(cbLimitSwitchB3.SelectedIndex != 0 ? 8 : 0);
				limitmodeValue += (short)(cbLimitSwitchB4.SelectedIndex != 0 ? 16 : 0);
				limitmodeValue += (short)(cbLimitSwitchB5.SelectedIndex != 0 ? 32 : 0);
				limitmodeValue += (short)(cbLimitSwitchB6.SelectedIndex != 0 ? 64 : 0);
				limitmodeValue += (short)(cbLimitSwitchB7.SelectedIndex != 0 ? 128 : 0);
				limitmodeValue += (short)(cbLimitSwitchB8.SelectedIndex != 0 ? 256 : 0);
				limitmodeValue += (short)(cbLimitSwitchB9.SelectedIndex != 0 ? 512 : 0);

				// Each call sends the whole word built from all ten current selections, not only
				// the box that just closed.
				K02PMCDriver.Set_Limitmode(DevId, Ch, limitmodeValue);

			});
		}

		/// <summary>
		/// リミット設定読むプルダウンメニューが開いたときの処理
		/// </summary>
		private void cbLimitSwitch_Read_DropDownOpened(object sender, EventArgs e)
		{
			CheckProcess(() =>
			{
				short LIMIT_STATUS;

				// The result is decoded into one line per bit, from bit 9 (512) first to bit 0 (1)
				// last, which are the same bit positions the limit mode handler writes.
				K02PMCDriver.Get_LimitStatus(DevId, Ch, out LIMIT_STATUS);

				tbLimitSwitch.Text =
					((LIMIT_STATUS & 512) != 0 ? "急停止" : "緩停止") + Environment.NewLine +
					((LIMIT_STATUS & 256) != 0 ? "有効" : "無効") + Environment.NewLine +
					((LIMIT_STATUS & 128) != 0 ? "N.C." : "N.O.") + Environment.NewLine +
					((LIMIT_STATUS & 64) != 0 ? "急停止" : "緩停止") + Environment.NewLine +
					((LIMIT_STATUS & 32) != 0 ? "急停止" : "緩停止") + Environment.NewLine +
					((LIMIT_STATUS & 16) != 0 ? "有効" : "無効") + Environment.NewLine +
					((LIMIT_STATUS & 8) != 0 ? "有効" : "無効") + Environment.NewLine +
					((LIMIT_STATUS & 4) != 0 ? "有効" : "無効") + Environment.NewLine +
					((LIMIT_STATUS & 2) != 0 ? "N.C." : "N.O.") + Environment.NewLine +
					((LIMIT_STATUS & 1) != 0 ? "N.C." : "N.O.");
			});
		}

		/// <summary>
		/// リミット入力状態の読むプルダウンメニューが開いたときの処理
		/// </summary>
		private void cbLimitSwitchInput_Read_DropDownOpened(object sender, EventArgs e)
		{
			CheckProcess(() =>
			{
				short STATUS;
				// Only the low three bits of the status word are shown: bit 2 (4) for HP on the
				// first line, bit 1 for CCW, and bit 0 for CW; a set bit is shown as closed.
				K02PMCDriver.Get_Status(DevId, Ch, out STATUS);

				tbLimitSwitchInput.Text =
					((STATUS & 4) != 0 ? "HP LS 入力状態は 閉" : "HP LS 入力状態は 開") + Environment.NewLine +
					((STATUS & 2) != 0 ? "CCW LS 入力状態は 閉" : "CCW LS 入力状態は 開") + Environment.NewLine +
					((STATUS & 1) != 0 ? "CW LS 入力状態は 閉" : "CW LS 入力状態は 開");
			});
		}


		/// <summary>
		/// 開始ボタンが押された時の処理
		/// </summary>
		private void btnStart_Clicked(object sender, RoutedEventArgs e)
		{
			CheckProcess(() =>
			{ 
				if(CheckBusyStatus()) return;
				// The direction flag is 1 when rbCCW is checked, else 0; the next flag is 1 when
				// rbPreset is checked; OutputPulse, which is at least 1, is passed last.
				K02PMCDriver.Start_Control(DevId, Ch, 
					rbCCW.IsChecked.Value ? (sbyte)1 : (sbyte)0,
					rbPreset.IsChecked.Value ? (sbyte)1 : (sbyte)0,
					OutputPulse);
			});


		}

		/// <summary>
		/// 停止ボタンが押された時の処理
		/// </summary>
		private void btnStop_Clicked(object sender, RoutedEventArgs e)
		{
			CheckProcess(() =>
			{
				// There is no busy check here, so a stop can be sent while the channel is busy;
				// btnSlowStop sends 1 and any other sender sends 0.
				K02PMCDriver.Stop_Control(DevId, Ch, sender.Equals(btnSlowStop) ? (sbyte)1 : (sbyte)0);
			});


		}

		/// <summary>
		/// 出力パルス数レジスタの設定ボタンが押された時の処理
		/// </summary>
		private void btnSetCounter_Clicked(object sender, RoutedEventArgs e)
		{
			CheckProcess(() =>
			{
				if (CheckBusyStatus()) return;
				// PulseCount is sent as is, with no range check, once the busy check passes.
				K02PMCDriver.Set_AddrCounter(DevId, Ch, PulseCount);
			});
		}
		
		/// <summary>
		/// 出力パルス数レジスタ読むボタンが押された時の処理
		/// </summary>
		private void btnGetCounter_Clicked(object sender, RoutedEventArgs e)
		{
			CheckProcess(() =>
			{
				int AddrCounter;
				// The counter is read without a busy check and shown through PulseCount_Read,
				// which applies no clamp.
				K02PMCDriver.Get_AddrCounter(DevId, Ch, out AddrCounter);
				PulseCount_Read = AddrCounter;
			});
		}

		/// <summary>
		/// カウンタ同期スタートチェックボタンが押された時の処理
		/// </summary>
		private void cbSync_Clicked(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb == null) return;

			CheckProcess(() =>
			{
				// This uses the same undo-on-busy pattern as the slow-down box: the click has
				// already toggled the box, so it is flipped back when the write is skipped.
				if (CheckBusyStatus()) { cb.IsChecked = !cb.IsChecked; return; }

				K02PMCDriver.Set_Sync(DevId, Ch, cb.IsChecked.Value ? (sbyte)1 : (sbyte)0);
			});

		}


		/// <summary>
		/// ホールドオフチェックボタンが押された時の処理
		/// </summary>
		private void cbHoldOff_Clicked(object sender, RoutedEventArgs e)
		{
			CheckBox cb = sender as CheckBox;
			if (cb == null) return;

			CheckProcess(() =>
			{
				// Sends 1 when checked and 0 when not, after the same busy check and toggle undo
				// used by the other check boxes.
				if (CheckBusyStatus()) { cb.IsChecked = !cb.IsChecked; return; }

				K02PMCDriver.Hold_Off(DevId, Ch, cb.IsChecked.Value ? (sbyte)1 : (sbyte)0);
			});

		}
		#endregion
	}
}
