using System;
using System.Threading;
using System.Collections.ObjectModel;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;
using DataIO.Logger;

namespace AlgoRtcR8A
{
    [System.Serializable]
    public class AlgoR8APowerUp : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public string Name => "Power Up";

        private readonly VhdlMB3_V03Api _api = null;
        private AlgoR8AParameters _parameters;

        public float VccVoltage { set; get; }
        public float VioVoltage { set; get; }
        private bool _enabled = true;
        
        /// <summary>
        /// Defaults are 1.8 V for Vcc and 3.3 V for Vio; either can be changed through the
        /// properties before Run.
        /// </summary>
        public AlgoR8APowerUp(VhdlMB3_V03Api api, AlgoR8AParameters parameter)
        {
            VccVoltage = 1.8f;
            VioVoltage = 3.3f;
            
            _api = api;
            _parameters = parameter;
        }

        public void Run()
        {
            //Control Adapter voltage from setup file
            Logger.Info(" *** R8A - PowerUp");
            // The adapter is enabled before any pin or supply is touched.
            _api.MBControl(MBControlE.ADAPTER, true);

            _api.SetPin("EX11", false);  // set this false immediately to strongly override power on bootup - may not be reflected in spreadsheet FPGA_Pins
            _api.SetPin("EX18", false);  // extra pin to fix Tsop testing TS pullups off if run in series

            _api.SetPin("EX7", true);
            _api.SetPin("EX8", true);

            _api.SetPin("EX16", true); //LDO_EN

            // Every pin raised later is forced low here, before any supply is on.
            _api.SetPin("EX10", false);
            _api.SetPin("EX1", false);
            _api.SetPin("EX2", false);
            _api.SetPin("EX3", false);
            _api.SetPin("EX4", false);
            _api.SetPin("EX12", false);
            _api.SetPin("EX13", false);

            // Supplies rise in the order Vpp, Vio, Vcc, with 10 ms between them; power down
            // removes them in reverse.
            _api.VppPowerUp();
            System.Threading.Thread.Sleep(10);

            _api.VioPowerUp(VioVoltage);
            _api.SetPin("EX13", true); // set after Vio is available 
            System.Threading.Thread.Sleep(10);

            _api.VccPowerUp(VccVoltage);
            _api.SetPin("EX1", true); // set after Vcc is available 

            System.Threading.Thread.Sleep(10);

            _api.SetPin("EX2", true);           /// Must be pulled up correctly with DASEL at 0, so FT 5k pull up does not interfere
            _api.SetPin("EX3", true);
            
            System.Threading.Thread.Sleep(10);

            // RESETB is released only after SDA and SCL are high and 10 ms has passed.
            _api.SetPin("EX4", true); //RESETB

            // DASEL1 must rise after EX2 and EX3, which need DASEL at 0 while they are pulled up.
            _api.SetPin("EX12", true);//DASEL1

            System.Threading.Thread.Sleep(100);

            // EX11 and EX18 have been held low since the start and are released last, after a 100
            // ms settle.
            _api.SetPin("EX11", true);
            _api.SetPin("EX18", true); // extra pin to fix Tsop testing TS pullups
            
            System.Threading.Thread.Sleep(100);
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

        public bool ModifiesDevice
        {
            get { return true; }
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
