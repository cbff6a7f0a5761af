// Stand-in for the programming host's AlgoBase framework assembly, which can't be had here: the
// base class of a device algorithm and the attributes and lists it uses, with only the members
// that the project and the example host call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoBase
{
    public abstract class BaseAlgo
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public int NumUserPages { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public string PartNamesString { get; set; }
        public long DriverId { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public Enum JobProcessEnum { get; set; }
        public Enum JobBceProcessEnum { get; set; }
        public string FootNotes { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public int DutId { get; set; }

        /// <summary>
        /// Set by the host before Init.
        /// </summary>
        public IAlgoFpgaApi FpgaApi { get; set; }
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

        public IOperation PowerUp { get; set; }
        public IOperation PowerDown { get; set; }
        public List<IOperation> PreRegionOperations { get; } = new List<IOperation>();
        public List<IOperation> PreRegionOperationsSet2 { get; } = new List<IOperation>();
        public List<IOperation> PostRegionOperations { get; } = new List<IOperation>();
        public List<IOperation> PostRegionOperationsSet2 { get; } = new List<IOperation>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract void Init();

        public virtual bool Validate(ref Collection<DriverValidationError> errors)
        {
            return true;
        }

        public virtual string CollectDeviceInfo()
        {
            return string.Empty;
        }

        protected static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) + (version << 16) + (algoTypeVersion << 8) + algoFlavor;
        }

        protected static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        protected static bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IOperation>[] operationLists)
        {
            var valid = true;
            foreach (var operation in operationLists.SelectMany(list => list))
                valid &= operation.Validate(errors);
            return valid;
        }

        private static List<string> SplitList(string text)
        {
            return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }

    public static class FpgaDesign
    {
        public static DAIOLogger Logger { get; } = DAIOLogManager.GetCurrentClassLogger();
    }

    public enum ManufacturerList
    {
        Renesas
    }

    public enum VoltageLevels
    {
        AutoDetect
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string fpgaDesign)
        {
        }
    }

    public enum ConfigurationAccess
    {
        Br0,
        Private
    }

    public enum ConfigurationPresentation
    {
        HexNumber
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, ConfigurationPresentation presentation)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string name)
        {
        }
    }
}
