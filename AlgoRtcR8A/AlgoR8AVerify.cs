/*
 * Checks programmed data slice by slice with the device's verify DMA and never writes to the
 * device. BeginRange stores the range start as a byte offset. BeginWrite starts a verify DMA at
 * the slice's byte address, and EndWrite waits on it using that stored offset, so BeginRange must
 * run first or the wait uses offset 0. Any failed response becomes a ViperException with
 * VerifyCompleteFail.
 */
using AlgoFoundation;
using AlgoPhy;
using VallaLia;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using ViperExceptions;

namespace AlgoRtcR8A
{
	[Serializable]
	public class AlgoR8AVerify : IConsumeDataV3
	{
		private AlgoR8AParameters _params;
		private long              _pageSize;
		private uint              _startOffset;

		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		private bool _enabled = true;

		private IAlgoFpgaApi _api = null;

		// Interface implementations
		public AlgoR8AVerify(IAlgoFpgaApi api, AlgoR8AParameters parameters, long writePageSize)
		{
			_params   = parameters;
			_api      = api;
			SliceSize = writePageSize;
		}

		public string Name => "Verify";

		public bool ModifiesDevice => false;

		public long SliceSize
		{
			get { return _pageSize; }
			set { _pageSize = value; }
		}

		/// <summary>
		/// Adds the first len bytes modulo 256 because byte addition wraps, so 0xFF plus 0x02 gives
		/// 0x01. A len larger than dat throws IndexOutOfRangeException.
		/// </summary>
		public byte CalculateCS(byte[] dat, int len)
		{
			byte cs = 0;

			for (int i = 0; i < len; i++)
			{
				cs += dat[i];
			}
			return cs;
		}

		public void BeginWrite(IMultiSlice slice)
		{
			// SliceOffset 4 with SliceSize 0x1000 gives 0x4000. The long product is cut to 32 bits
			// by the unchecked cast.
			uint addr = (uint)(slice.SliceOffset * SliceSize);
			Logger.Info("***DUT{0} BeginVerify -@ 0x{1:X} Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X}, SliceSize:{5:X} ",
				_params.DutId, addr, slice.Length, slice.NumberOfSlices, slice.SliceOffset, SliceSize);

			// Verify the block at the given address.

			MbApiResponse response = _params.SolveVio.StartVerifyBlockDma(
				addr,
				(uint)slice.Length);
			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.VerifyCompleteFail, response.ResponseString);
			}
		}

		/// <summary>
		/// The wait uses the range start stored by BeginRange, not the per-slice address that
		/// BeginWrite passed when it started the DMA.
		/// </summary>
		public void EndWrite(IMultiSlice slice)
		{
			// _startOffset is the  index where the write data will be placed
			// (== which sector number the data starts at).
			MbApiResponse response = _params.SolveVio.WaitBlockDma(
				_startOffset,
				(uint)slice.Length);
			if (response.Fail)
			{
				throw new ViperException(ErrorCodes.VerifyCompleteFail, response.ResponseString);
			}
		}

		public void BeginRange (IMemoryRegion region, long startSliceIndex)
		{
			// Turns a slice index into a byte offset, so index 2 with 0x1000-byte slices gives
			// 0x2000.
			_startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
		}

		public void EndRange (int[] rangeCrcs)
		{
		}

		public void EndRange()
		{
		}

		/// <summary>
		/// Always reports valid and adds no errors.
		/// </summary>
		public bool Validate(Collection<DriverValidationError> errors)
		{ return true; }

		public bool Optional
		{
			get { return true; }
		}

		/// <summary>
		/// Used for test time optimization for skipping tests if not needed
		/// if returns false,executor excludes the test from execution
		/// </summary>
		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public bool RunSerial
		{
			get { return false; }
		}

		public virtual bool Test(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public byte[] GetData(byte[] dat) { return null; }
		public byte[] PutData(byte[] dat) { return null; }
		public string Get(string msg) { return null; }
		public string Put(string cmd) { return null; }
	}

}
