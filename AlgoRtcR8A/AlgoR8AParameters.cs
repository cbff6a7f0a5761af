/*
 * Per-DUT settings shared by the write and verify consumers, which log DutId and make every DMA
 * call through SolveVio; SolveVio starts null and must be assigned before use.
 */
using System;
using VallaLia;

namespace AlgoRtcR8A
{
	[Serializable]
	public class AlgoR8AParameters
	{
        public VallaLia.SolveVio SolveVio;
        public AlgoR8AParameters()
        {
            AlgoRef = null;
            IsDebug = false;
            DutId = 0;
			JobProcess = 0;
			SolveVio = null;
		}
	    public AlgoR8A AlgoRef { get; set; }

		public bool IsDebug { get; set; }

	    public int DutId { get; set; }

		public int JobProcess { get; set; }


		// Local chip configuration
		public UInt32 McuFlashSize { get; set; }
		public UInt32 McuId { get; set; }

	}

}
