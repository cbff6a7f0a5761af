// Stand-in for the programming host's DataIO framework assemblies, which can't be had here: the
// logger, the device-info types, the operation queue contract and the validation error, with
// only the members that the project and the example host use.
using System;
using System.Collections.Generic;
using AlgoFoundation;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}

namespace DataIO.LumenX.Utilities
{
    public class DeviceInfo
    {
    }

    public class Versioning
    {
    }

    public class JsonObject<T1, T2, T3>
    {
        public JsonObject(T1 item1, T2 item2, T3 item3)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public T3 Item3 { get; }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public enum DriverOperationType
    {
        PreProcessing,
        ProgrammingRegion,
        VerificationRegion,
        ReadRegion
    }

    public enum ExecutionFlowType
    {
        Programming,
        Read
    }

    /// <summary>
    /// One step of a flow: a pre-processing operation to run, or the regions whose operations run.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IOperation Operation { get; }
        public int[] Regions { get; }
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
    }
}
