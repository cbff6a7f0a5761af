/*
 * Runs one setup step for the device. Run logs, asks the shared R8A data object to set up its
 * MicroBlaze, drives pin EX7 high, then calls UART_Setup with 921600, 3 and the pins EX8 and EX7.
 * The constructor keeps the API, the parameters and the data object for that call. Validation
 * always passes, Test returns false, and the four data exchange members return null.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;


namespace AlgoRtcR8A
{
    [System.Serializable]
    public class AlgoR8AIdCheck : IRun, IOperation
    {
        /// <summary>
        /// One static logger is shared by every instance of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private readonly VhdlMB3_V03Api _api = null;

        // Operation data required for driver above
        private bool _enabled;
        private AlgoR8AParameters _params;
        private AlgoR8AData _R8AData;

        /// <summary>
        /// Enabled starts as true. The arguments are stored without null checks, so a null api or
        /// data object only fails once Run uses it.
        /// </summary>
        public AlgoR8AIdCheck(VhdlMB3_V03Api api, AlgoR8AParameters param, AlgoR8AData R8AData) 
        {
            _enabled = true;
            _api = api;
            _params = param;
            _R8AData = R8AData;
        }

        public void Run()
        {         
            Logger.Info(" ***R8Axx - IDCheck");

            // The MicroBlaze setup runs first. EX7 is then set high before it is handed to
            // UART_Setup as its last pin argument.
            _R8AData.SetUpMicroBlaze();

            _api.SetPin("EX7",true);             // Put this back high...just to keep template the same for now.

            _api.UART_Setup(921600, 3, "EX8", "EX7");
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional
        {
            get { return false; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "ID Check"; }
        }

        /// <summary>
        /// This returns false even though Run drives pins. AlgoR8APowerUp returns true here.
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
