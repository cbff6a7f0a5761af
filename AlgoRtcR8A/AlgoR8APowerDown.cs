/*
 * Returns the board to its off state in the reverse order of AlgoR8APowerUp. First it drives EX18,
 * EX7, EX8, EX16, EX10 and EX11 low. After 10 ms it lowers the reset, select and open-drain lines
 * EX4, EX12, EX2 and EX3. After another 10 ms it drops EX13 and EX1. Only then does it shut the
 * supplies. Run shares no state beyond the injected API, and the parameter object is only stored.
 */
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
    public class AlgoR8APowerDown : IRun, IOperation
    {
        public string Name => "Power Down";

        private readonly VhdlMB3_V03Api _api = null;

        // Operation data required for driver above
        private bool _enabled;

        private AlgoR8AParameters _parameters;

        /// <summary>
        /// This flag can be set and read from outside, but nothing in this class reads or writes
        /// it.
        /// </summary>
        public bool DeviceProgrammingSuccessful { set; get; }
        public AlgoR8APowerDown(VhdlMB3_V03Api api, AlgoR8AParameters parameter)
        {
            _api = api;
            _enabled = true;
            _parameters = parameter;
        }

        public void Run()
        {
            //Revert to Power Down State
            _api.SetPin("EX18", false);  // This fixes Tsop problem
            _api.SetPin("EX7", false); 
            _api.SetPin("EX8", false);                      
            _api.SetPin("EX16", false); //LDO_EN
            _api.SetPin("EX10", false);
            _api.SetPin("EX11", false);
            System.Threading.Thread.Sleep(10);

            _api.SetPin("EX4", false); //RESETB
            _api.SetPin("EX12", false);//DASEL1
            _api.SetPin("EX2", false); //SDA_OD
            _api.SetPin("EX3", false); //SCL_OD

            System.Threading.Thread.Sleep(10);
            // PowerUp raises EX13 after Vio and EX1 after Vcc. Both are lowered here before any
            // supply goes down, so neither is left high on an unpowered rail.
            _api.SetPin("EX13", false); // raised by power up once Vio is on
            _api.SetPin("EX1", false);

            // The supplies go down as Vcc, Vio, then Vpp, which is the exact reverse of PowerUp's
            // Vpp, Vio, Vcc order, with a 10 ms gap between each.
            _api.VccPowerDown();
            System.Threading.Thread.Sleep(10);
            _api.VioPowerDown();
            System.Threading.Thread.Sleep(10);
            _api.VppPowerDown();
            // The waits add up to 10 + 10 + 10 + 10 + 300 = 340 ms, so each Run blocks the calling
            // thread for at least that long.
            System.Threading.Thread.Sleep(300);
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
            get
            {
                return _enabled;
            }

            set
            {
                _enabled = value;
            }
        }

        /// <summary>
        /// Reports false, so callers do not treat this step as changing the device, even though it
        /// removes power.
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
