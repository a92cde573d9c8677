/*
 * A main window that, once loaded, tries to open each of sixteen named device controls and closes
 * the open ones when the window closes. Driver errors arrive as DriverErrorRaisedEvent from
 * channel controls, or as exceptions from the unit-sync checkbox. Both go to DriverError, which
 * shows the message and closes that device's control if the error is fatal.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Threading;

namespace K02pmcSample
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		K02pmcDeviceControl[] k02pmcDeviceControls;
		public MainWindow()
		{
			InitializeComponent();
			AddHandler(K02pmcChannelControl.DriverErrorRaisedEvent, new K02pmcChannelControl.DriverErrorRaisedEventHandler(DriverErrorHandler));
			// Posting at Loaded priority runs the search after the constructor returns and the
			// window has been laid out.
			this.Dispatcher.BeginInvoke((Action)(() =>
			{
				FindDevices();
			}), DispatcherPriority.Loaded);
		}

		private void FindDevices()
		{
			MessageBox.Show("このアプリケーションはこのコンピュータに接続されている有効なTUSB-K02PMCを全てオープンします．\nオープン時にTUSB-K02PMC側の設定値を読み込まないため，テキストボックスやラジオボタンに表示される設定は実際の機器の設定と異なることがあります．",
							"TUSB-K02PMCを検索します．", MessageBoxButton.OK, MessageBoxImage.Exclamation );
			int found = 0;
			try
			{
				K02PMCDriver.Load();
				// Index i holds the control named pmcDev plus i; DriverError later indexes this
				// array by device id.
				k02pmcDeviceControls = new K02pmcDeviceControl[16];
				for ( int i = 0; i < k02pmcDeviceControls.Length; ++i )
				{
					k02pmcDeviceControls[i] = this.FindName(string.Format("pmcDev{0}",i)) as K02pmcDeviceControl;
					// Closing first lets a repeated search reopen devices this window already
					// holds, instead of failing on them.
					k02pmcDeviceControls[i].Close();
					k02pmcDeviceControls[i].Open();
					if ( k02pmcDeviceControls[i].IsEnabled )
						++found;
				}
			}
			catch ( DllNotFoundException )
			{
				MessageBox.Show("ドライバが正しくインストールされていない可能性があります．", "TUSBKPMC.dllが見つかりません．", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			// A missing DLL leaves found at 0, so this dialog follows the DLL error dialog.
			if ( found == 0 )
			{
				MessageBox.Show("有効なデバイスが見つかりませんでした．以下の原因が考えられます．\n\n" + 
				"・ドライバが正しくインストールされていない．\n" +
				"・TUSB-K02PMCが一台も接続されていない．\n" + 
				"・TUSB-K02PMCが既にほかのアプリケーションで使われている．\n\n" + 
				"32bit版のみに対応するドライバを使用している場合はデバイスの検出に時間がかかることがあるため，\"デバイスを探す\"ボタンを押してデバイスを再検索してみてください．", "TUSB-K02PMCが見つかりません．", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void CloseDevices()
		{
			try
			{
				if ( k02pmcDeviceControls != null)
				{
					for ( int i = 0; i < k02pmcDeviceControls.Length; ++i )
						if ( k02pmcDeviceControls[i] != null && k02pmcDeviceControls[i].IsEnabled )
						{
							k02pmcDeviceControls[i].Close();
						}
				}
				K02PMCDriver.Unload();
			}
			catch ( DllNotFoundException )
			{}
		}

		private void mainWindow_Closing(object sender, CancelEventArgs e)
		{
			CloseDevices();
		}

		private void btnFindDevices_Clicked(object sender, RoutedEventArgs e)
		{
			FindDevices();
		}

		private void DriverErrorHandler( object sender, DriverErrorRaisedEventArgs e )
		{
			DriverError( e.DevId, e.Message, e.CanNotContinue);
		}

		private void DriverError( short devId, string msg, bool cantContinue )
		{
			// Only a fatal error closes the device, and closing also disables its control.
			if ( cantContinue && k02pmcDeviceControls != null && k02pmcDeviceControls[devId] != null )
				k02pmcDeviceControls[devId].Close();
			MessageBox.Show( msg, "ドライバ関数の呼び出しでエラーが発生しました．", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void cbUnitSync_Clicked(object sender, RoutedEventArgs e)
		{
			CheckBox srcCb = sender as CheckBox;
			if ( srcCb == null )
				return;
			try
			{
				K02PMCDriver.Set_Unit(0, srcCb.IsChecked.Value ? (sbyte)1 : (sbyte)0 );
			}
			catch ( Exception ex )
			{
				// Driver-reported failures are shown without closing anything. A missing DLL or
				// export is fatal for device 0, and any other exception is rethrown.
				if ( ex is System.IO.IOException || ex is ArgumentException )
					DriverError( 0, ex.Message, false );
				else if ( ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is System.IO.IOException )
					DriverError( 0, ex.Message, true );
				else
					throw;
			}
		}
	}
}
