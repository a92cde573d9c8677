/*
 * Wraps the native TUSBKPMC.dll through P/Invoke as one static class. Each public method calls one
 * native function and passes its short return code to ThrowException, which turns any nonzero code
 * into ArgumentException or IOException. Load and Unload bracket the library's use, and Open and
 * Close bracket one device id; the channel functions take that id plus a channel number. A missing
 * entry point is swallowed only in Load, Unload, Open and Close. A missing DLL is never caught
 * here and surfaces as DllNotFoundException from whichever call first reaches it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.IO;
using System.Threading;

namespace K02pmcSample
{
	public class K02PMCDriver
	{
		private const string DLL_FILE_NAME = "TUSBKPMC.dll";

		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Device_Open")]
		private static extern short _Open(short id);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Device_Close")]
		private static extern void _Close(short id);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Load")]
		private static extern void _Load();
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Unload")]
		private static extern void _Unload();
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Chk")]
		private static extern short _Chk(short id);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Set_Exec")]
		private static extern short _Set_Exec(short id, sbyte ch, short strtSpeed, short cnstSpeed, short accRate, short freqRange);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Get_PmcStatus")]
		private static extern short _Get_PmcStatus(short id, sbyte ch, out short strtSpeed, out short cnstSpeed, out short accRate, out short freqRange);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Sel_Pout")]
		private static extern short _Sel_Pout(short id, sbyte ch, sbyte sel);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Sel_Encoder")]
		private static extern short _Sel_Encoder(short id, sbyte ch, sbyte sel, uint dat);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Set_Slowdown")]
		private static extern short _Set_Slowdown(short id, sbyte ch, sbyte sel, uint dat);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Set_Limitmode")]
		private static extern short _Set_Limitmode(short id, sbyte ch, short dat);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Get_LimitStatus")]
		private static extern short _Get_LimitStatus(short id, sbyte ch, out short status);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Get_Status")]
		private static extern short _Get_Status(short id, sbyte ch, out short status);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Start_Control")]
		private static extern short _Start_Control(short id, sbyte ch, sbyte dir, sbyte mode, uint dat);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Stop_Control")]
		private static extern short _Stop_Control(short id, sbyte ch, sbyte mode);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Set_Sync")]
		private static extern short _Set_Sync(short id, sbyte ch, sbyte onoff);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Hold_Off")]
		private static extern short _Hold_Off(short id, sbyte ch, sbyte onoff);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Set_AddrCounter")]
		private static extern short _Set_AddrCounter(short id, sbyte ch, Int32 dat);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Get_AddrCounter")]
		private static extern short _Get_AddrCounter(short id, sbyte ch, out Int32 count);
		[DllImport(DLL_FILE_NAME, EntryPoint = "TUSBK02PMC_Set_Unit")]
		private static extern short _Set_Unit(short id, sbyte onoff);

		/// <summary>
		/// Code 0 returns normally. Codes 1 (bad ID) and 8 (bad parameter) become
		/// ArgumentException. Codes 2 to 7 and 9 become IOException with a message naming the
		/// cause. Any other value, such as 0x0A or a negative code, becomes ArgumentException.
		/// </summary>
		private static void ThrowException(short errCode)
		{
			switch (errCode)
			{
				case 0x00:
					break;
				case 0x01:
					throw new ArgumentException("ID番号が不正です．");
				case 0x02:
					throw new IOException("ドライバが初期化されていないか，関数が失敗しました．");
				case 0x03:
					throw new IOException("すでにオープンされたデバイスを開こうとしました．");
				case 0x04:
					throw new IOException("接続台数が多すぎます．");
				case 0x05:
					throw new IOException("デバイスをオープンできませんでした．");
				case 0x06:
					throw new IOException("指定したデバイスが見つかりません．");
				case 0x07:
					throw new IOException("オープンされていないデバイスを指定しました．");
				case 0x08:
					throw new ArgumentException("指定したパラメータが不正です．");
				case 0x09:
					throw new IOException("USBバスの通信エラーが発生しました．");
				default:
					throw new ArgumentException("不明なエラーが発生しました．");
			}
		}
		/// <summary>
		/// Process-wide flag, so repeated Load calls, one per device search, run the native load
		/// and the one-second wait only once.
		/// </summary>
		private static bool _loaded = false;
		/// <summary>
		/// If the DLL lacks the load export, the exception is swallowed and _loaded stays false, so
		/// the next Load tries again.
		/// </summary>
		public static void Load()
		{
			try
			{
				if ( !_loaded )
				{
					_Load();
					_loaded = true;
					Thread.Sleep(1000);	// 正しく動作しないPCがあるので
				}
			}
			catch ( EntryPointNotFoundException )
			{
			}
		}
		public static void Unload()
		{
			try
			{
				// Clearing the flag first means a later Load runs the native load again, even when
				// the unload export is missing and its exception is swallowed.
				_loaded = false;
				_Unload();
			}
			catch ( EntryPointNotFoundException )
			{
			}
		}
		/// <summary>
		/// When the open export is missing, the exception is caught with errCode still 0, so the
		/// check function runs instead and its code decides the outcome. A result of 0 from either
		/// path makes ThrowException return normally.
		/// </summary>
		public static void Open( short id )
		{
			short errCode = 0;
			try
			{
				errCode = _Open(id);
			}
			catch ( EntryPointNotFoundException )
			{
				if ( errCode == 0 )
					errCode = _Chk(id);
			}
			ThrowException( errCode );
		}
		/// <summary>
		/// No error code is checked here, and a missing close export is ignored.
		/// </summary>
		public static void Close( short id )
		{
			try
			{
				_Close(id);
			}
			catch ( EntryPointNotFoundException )
			{
			}
		}
		public static void Set_Exec( short id, sbyte ch,  short strtSpeed, short cnstSpeed, short accRate, short freqRange )
		{
			// Like every wrapper below, this forwards its arguments unchanged and throws on a
			// nonzero return. None of them catch EntryPointNotFoundException, so it reaches the
			// caller.
			ThrowException( _Set_Exec(id,ch,strtSpeed,cnstSpeed,accRate,freqRange) );
		}
		public static void Get_PmcStatus( short id, sbyte ch, out short strtSpeed, out short cnstSpeed, out short accRate, out short freqRange )
		{
			ThrowException( _Get_PmcStatus(id,ch,out strtSpeed,out cnstSpeed,out accRate,out freqRange) );
		}
		public static void Sel_Pout( short id, sbyte ch,  sbyte sel )
		{
			ThrowException( _Sel_Pout( id, ch, sel ) );
		}
		public static void Sel_Encoder( short id, sbyte ch,  sbyte sel, UInt32 dat )
		{
			ThrowException( _Sel_Encoder( id, ch, sel, dat ) );
		}
		public static void Set_Slowdown( short id, sbyte ch, sbyte sel, UInt32 dat )
		{
			ThrowException( _Set_Slowdown( id, ch, sel, dat ) );
		}
		public static void Set_Limitmode( short id, sbyte ch, Int16 dat )
		{
			ThrowException( _Set_Limitmode( id, ch, dat ) );
		}
		public static void Get_LimitStatus( short id, sbyte ch, out short status )
		{
			ThrowException( _Get_LimitStatus( id, ch, out status ) );
		}
		public static void Get_Status( short id, sbyte ch, out short status )
		{
			ThrowException( _Get_Status( id, ch, out status ) );
		}
		public static void Start_Control( short id, sbyte ch, sbyte dir, sbyte mode, UInt32 dat )
		{
			ThrowException( _Start_Control( id, ch, dir, mode, dat ) );
		}
		public static void Stop_Control( short id, sbyte ch, sbyte mode )
		{
			ThrowException( _Stop_Control( id, ch, mode ) );
		}
		public static void Set_Sync( short id, sbyte ch, sbyte onoff )
		{
			ThrowException( _Set_Sync( id, ch, onoff ) );
		}
		public static void Hold_Off( short id, sbyte ch, sbyte onoff )
		{
			ThrowException( _Hold_Off( id, ch, onoff ) );
		}
		public static void Set_AddrCounter( short id, sbyte ch, int dat )
		{
			ThrowException( _Set_AddrCounter( id, ch, dat ) );
		}
		public static void Get_AddrCounter( short id, sbyte ch, out int count )
		{
			ThrowException( _Get_AddrCounter( id, ch, out count ) );
		}
		/// <summary>
		/// Unlike the other setters, this takes no channel, so it acts on a whole device id; the
		/// main window calls it with id 0.
		/// </summary>
		public static void Set_Unit( short id, sbyte onoff )
		{
			ThrowException( _Set_Unit( id, onoff ) );
		}
	}
}
