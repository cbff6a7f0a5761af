using AlgoBase;
using AlgoPhy;
using VallaLia;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoRtcR8A
{
}
