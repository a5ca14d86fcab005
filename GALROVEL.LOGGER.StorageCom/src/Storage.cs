/*
 * Exposes a COM-visible logging interface that maps caller-chosen handles to Logger objects built
 * by PStrater.newLogger. A caller registers a handle with CreateLogger, then CreateLOG, AddField
 * and SaveLOG look it up and forward to the logger or its ActiveLog. Every method returns 1.
 */
using System;
using System.Runtime.InteropServices;
using GALROVEL.LOGGER.Starter;
using System.Collections.Generic;

namespace GALROVEL.LOGGER.StorageCom
{
    [ComVisible(true)]
    [Guid("6F4B543F-7C1D-44d8-84E2-168E5B9E809F")]
    public interface IStorage
    {
        UInt16 CreateLogger(UInt32 LoggerHandle, UInt16 ProgramID, string ProgramName, DateTime DateH, UInt32 LoggerID);
        UInt16 CreateLOG(UInt32 LoggerHandle, UInt16 LOGType, UInt16 LOGCode, DateTime DateH);
        UInt16 AddField(UInt32 LoggerHandle, UInt16 FieldNum, string FieldName, string FieldValue);
        UInt16 SaveLOG(UInt32 LoggerHandle);
        
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("DF489B73-17DB-4850-8318-D23D46F690C7")]
    public class Storage : IStorage
    {
        /// <summary>
        /// Shared by all calls on one Storage instance; keys are the handles passed to
        /// CreateLogger.
        /// </summary>
        private Dictionary<UInt32, Logger> LoggersByHandle;

        public Storage()
	    {
            LoggersByHandle = new Dictionary<UInt32, Logger>();
	    }

        public UInt16 CreateLogger(UInt32 LoggerHandle, UInt16 ProgramID, string ProgramName, DateTime DateH, UInt32 LoggerID) {
            
            // Dictionary.Add throws ArgumentException if this handle is already registered.
            LoggersByHandle.Add(LoggerHandle, PStrater.newLogger(ProgramID, ProgramName, DateH, LoggerID));
            return 1;
        }

        public UInt16 CreateLOG(UInt32 LoggerHandle, UInt16 LOGType, UInt16 LOGCode, DateTime DateH) {

            // An unregistered handle makes the indexer throw KeyNotFoundException before the null
            // check runs.
            Logger logger = LoggersByHandle[LoggerHandle];
            if (logger != null) {
                logger.AddLog(LOGType, LOGCode, DateH);
            }
            return 1;
        }

        public UInt16 AddField(UInt32 LoggerHandle, UInt16 FieldNum, string FieldName, string FieldValue) {

            Logger logger = LoggersByHandle[LoggerHandle];
            // Fields are added only when the logger has an active log; otherwise the call does
            // nothing.
            if (logger != null && logger.ActiveLog != null) {
                logger.ActiveLog.AddField(FieldNum, FieldName, FieldValue);
            }
            return 1;
        }

        public UInt16 SaveLOG(UInt32 LoggerHandle) {

            Logger logger = LoggersByHandle[LoggerHandle];
            if (logger != null && logger.ActiveLog != null) {
                logger.ActiveLog.Save();
            }
            return 1;
        }
    }
}
