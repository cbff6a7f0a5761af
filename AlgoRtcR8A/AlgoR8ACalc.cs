using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using VallaLia;
using DataIO.Logger;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoRtcR8A
{
}
