/*
 * Carries the device id, the message text and a flag that says whether work can go on, for the
 * bubbling DriverErrorRaised routed event of the channel control.
 */
using System.Windows;

namespace K02pmcSample
{
	/// <summary>
	/// DriverErrorRaisedイベントの引数を管理します。
	/// </summary>
	public class DriverErrorRaisedEventArgs : RoutedEventArgs
	{
		public short DevId { get; set; }
		public string Message { get; set; }
		public bool CanNotContinue { get; set; }

		public DriverErrorRaisedEventArgs(RoutedEvent rEvent, short devId, string msg, bool canNotContinue)
			: base(rEvent)
		{
			DevId = devId;
			Message = msg;
			CanNotContinue = canNotContinue;
		}

	}
}
