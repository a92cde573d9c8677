/*
 * A WPF user control standing for one device, chosen by the DevId dependency property; Open and
 * Close call the static driver and use the control's IsEnabled as the record of whether that
 * device is open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace K02pmcSample
{
	/// <summary>
	/// K02pmcDeviceControl.xaml の相互作用ロジック
	/// </summary>
	public partial class K02pmcDeviceControl : UserControl
	{
		public static readonly DependencyProperty DevIdProperty =
			DependencyProperty.Register( "DevId", typeof(short), typeof(K02pmcDeviceControl), new FrameworkPropertyMetadata() );

		public short DevId
		{
			get { return (short)GetValue( DevIdProperty ); }
			set { SetValue( DevIdProperty, value ); }
		}

		public K02pmcDeviceControl()
		{
			InitializeComponent();
			// Pointing the inner element's DataContext at this control lets its XAML bindings read
			// DevId.
			ucK02pmcDev.DataContext = this;
		}

		public void Open()
		{
			try
			{
				K02PMCDriver.Open(DevId);
				IsEnabled = true;
			}
			catch ( System.IO.IOException )
			{
				IsEnabled = false;
			}
			catch ( ArgumentException )
			{
				IsEnabled = false;
			}
		}
		public void Close()
		{
			IsEnabled = false;
			K02PMCDriver.Close(DevId);
		}
	}
}
