/*
 * Serves reads slice by slice over a memory region. BeginRange stores the region and turns the
 * first slice index into an absolute byte offset from the configured start address. Read logs the
 * DUT id and that offset. EndRange, in both overloads, only logs. CalculateCS is a separate helper
 * that computes an 8-bit additive checksum. The offset is shared state, so Read reports whatever
 * the most recent BeginRange computed.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;


namespace AlgoRtcR8A
{
    [System.Serializable]
    public class AlgoR8ARead : ISliceOperation, IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _api;
        private AlgoR8AParameters _params;

        /// <summary>
        /// This stays null until BeginRange stores the region being read.
        /// </summary>
        private IMemoryRegion _currentRegion = null;

        /// <summary>
        /// SliceSize reads and writes the same _pageSize field the constructor sets. BeginRange
        /// uses the region's SliceSizeBytes instead of this value.
        /// </summary>
        public long SliceSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }


        private bool _enabled;
        private long _pageSize;
        /// <summary>
        /// This holds the absolute address of the first slice in the current range. It is 0 until
        /// BeginRange runs.
        /// </summary>
        private UInt32 _startOffset;
        private UInt32 _memStartAddr;

        public AlgoR8ARead(IAlgoFpgaApi api, AlgoR8AParameters parameters, long pageSize, UInt32 startAddress)
        {
            _api = api;
            _params = parameters;
            _pageSize = pageSize;
            _memStartAddr = startAddress;
            _enabled = true;
        }

        /// <summary>
        /// Adds the first len bytes into a byte. In the default unchecked context the sum wraps
        /// modulo 256, so 0xF0 + 0x20 gives 0x10. A len of 0 returns 0, and a len larger than the
        /// array length throws IndexOutOfRangeException.
        /// </summary>
        public byte CalculateCS(byte[] dat, int len)
        {
            byte total = 0;
            for (int i = 0; i < len; i++)
            {
                total += dat[i];
            }
            return total;
        }

        public void Read(IMultiSlice dataSlice)
        {
            // The offset is printed in hex. Calling Read before any BeginRange prints 0.
            Logger.Info("   ***DUT{0} UART Read @ 0x{1:X} ", _params.DutId, _startOffset);

        }


        #region Interface members

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - BeginRange ", _params.DutId);            
            _currentRegion = region;
            // Example: with a start address of 0x1000, a startSliceIndex of 3 and 256-byte slices,
            // the offset is 0x1000 + 3 × 256 = 0x1300. The uint cast keeps only the low 32 bits of
            // the long result.
            _startOffset = (uint)(_memStartAddr + startSliceIndex * region.SliceSizeBytes);
        }

        /// <summary>
        /// The CRC array is never inspected, so null or empty input is accepted. Both overloads log
        /// the same line.
        /// </summary>
        public void EndRange(int[] rangeCrcs)     // does nothing, there is a range in AlgoOtpData. All are probably redundant
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - EndRange ", _params.DutId);            
        }

        public void EndRange()
        {
            Logger.Info("   DUT{0}  ****   JTAG Read **** - EndRange ", _params.DutId);
        }

        #endregion

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// This returns true, unlike the power and ID check operations, which return false.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Read"; }
        }

        /// <summary>
        /// Reports false, because reading leaves device contents unchanged.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // NA
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            // NA
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            // NA
            return null;

        }
        public string Get(string msg)
        {
            // NA
            return null;

        }
        public string Put(string cmd)
        {
            // NA
            return null;
        }
    }
}
