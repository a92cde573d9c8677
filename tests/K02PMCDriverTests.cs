/*
 * Drives the static driver through xUnit, calling its methods on unit 0 and checking either the
 * values read back or the exceptions thrown. The constructor runs before every test, so each test
 * starts with the driver loaded and unit 0 open, even after an earlier test closed the unit or
 * unloaded the driver.
 */
using System;
using System.IO;
using Xunit;

namespace K02pmcSample
{
	/// <summary>
	/// Runs K02PMCDriver against the device stand-in in stubs/, where unit 0 alone is connected.
	/// The driver's state is static, so every test stays in this one class.
	/// </summary>
	public class K02PMCDriverTests
	{
		public K02PMCDriverTests()
		{
			// As the window's search does: load, then close and open each unit.
			K02PMCDriver.Load();
			K02PMCDriver.Close(0);
			K02PMCDriver.Open(0);
		}

		[Fact]
		public void FindsOnlyConnectedUnitsWhileLoaded()
		{
			K02PMCDriver.Close(0);
			K02PMCDriver.Open(0);
			// Unit 5 is expected to be in range but not connected, so it throws IOException, while
			// 16 is expected to fail argument checking instead.
			Assert.Throws<IOException>(() => K02PMCDriver.Open(5));
			Assert.Throws<ArgumentException>(() => K02PMCDriver.Open(16));

			K02PMCDriver.Unload();
			Assert.Throws<IOException>(() => K02PMCDriver.Open(0));
			// Reloading and reopening unit 0 puts the driver back in the constructor's state.
			K02PMCDriver.Load();
			K02PMCDriver.Close(0);
			K02PMCDriver.Open(0);
		}

		[Fact]
		public void RunDataReadsBackPerChannel()
		{
			K02PMCDriver.Set_Exec(0, 1, 100, 1000, 1000, 50);
			K02PMCDriver.Set_Exec(0, 2, 200, 3000, 400, 8191);

			K02PMCDriver.Get_PmcStatus(0, 2, out short strtSpeed, out short cnstSpeed, out short accRate, out short freqRange);
			Assert.Equal(new short[] { 200, 3000, 400, 8191 }, new[] { strtSpeed, cnstSpeed, accRate, freqRange });
			// Channel 1 is read after channel 2 was written, which shows that each channel keeps
			// its own run data.
			K02PMCDriver.Get_PmcStatus(0, 1, out strtSpeed, out cnstSpeed, out accRate, out freqRange);
			Assert.Equal(new short[] { 100, 1000, 1000, 50 }, new[] { strtSpeed, cnstSpeed, accRate, freqRange });
		}

		[Fact]
		public void ContinuousRunIsBusyUntilStopAndPresetMovesTheCounter()
		{
			K02PMCDriver.Start_Control(0, 1, 0, 0, 1);
			K02PMCDriver.Get_LimitStatus(0, 1, out short status);
			// While a continuous run is active, bit 4096 of the limit status is expected to be
			// set, and it is expected to clear after Stop_Control.
			Assert.NotEqual(0, status & 4096);
			K02PMCDriver.Stop_Control(0, 1, 1);
			K02PMCDriver.Get_LimitStatus(0, 1, out status);
			Assert.Equal(0, status & 4096);

			K02PMCDriver.Set_AddrCounter(0, 1, 100);
			K02PMCDriver.Start_Control(0, 1, 1, 1, 130);
			K02PMCDriver.Get_AddrCounter(0, 1, out int count);
			// The counter is preset to 100, and a 130-pulse run with these arguments is expected
			// to leave 100 − 130 = −30.
			Assert.Equal(-30, count);
		}

		[Fact]
		public void LimitSettingsReadBackAndInputsReadOpen()
		{
			K02PMCDriver.Set_Limitmode(0, 2, 512 + 8 + 1);
			K02PMCDriver.Get_LimitStatus(0, 2, out short status);
			Assert.Equal(512 + 8 + 1, status);
			K02PMCDriver.Get_Status(0, 2, out status);
			Assert.Equal(0, status & 7);
		}

		[Fact]
		public void SettingsNeedAnOpenUnitAChannelAndValuesInRange()
		{
			K02PMCDriver.Sel_Pout(0, 1, 2);
			K02PMCDriver.Sel_Encoder(0, 1, 1, 10);
			K02PMCDriver.Set_Slowdown(0, 1, 1, 500);
			K02PMCDriver.Set_Sync(0, 1, 1);
			K02PMCDriver.Hold_Off(0, 1, 1);
			K02PMCDriver.Set_Unit(0, 1);

			Assert.Throws<ArgumentException>(() => K02PMCDriver.Sel_Pout(0, 0, 1));
			Assert.Throws<ArgumentException>(() => K02PMCDriver.Set_Exec(0, 1, 0, 1000, 1000, 50));
			// 1024 is expected to be rejected, while 521 was accepted in the limit test.
			Assert.Throws<ArgumentException>(() => K02PMCDriver.Set_Limitmode(0, 1, 1024));

			K02PMCDriver.Close(0);
			Assert.Throws<IOException>(() => K02PMCDriver.Set_Exec(0, 1, 100, 1000, 1000, 50));
		}
	}
}
