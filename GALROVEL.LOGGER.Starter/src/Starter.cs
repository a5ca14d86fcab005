/*
 * Models a log entry as a type, a code and a timestamp plus name=value fields, created through a
 * logger that is bound to a program id and name. Logger.AddLog calls the subclass factory AddLogC
 * and keeps the result as ActiveLog, so callers add fields to that entry and then call Save on it.
 * PStrater.newLogger hands out a FileLogger, whose FileLog entries each append one tab-separated
 * line to a .log file beside the executing assembly. TestLogger builds TestLog entries that drop
 * their fields and write nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace GALROVEL.LOGGER.Starter
{
    /// <summary>
    /// One name/value pair of an entry; FileLog writes Name and Value into its line without
    /// escaping.
    /// </summary>
    public struct LogField
    {
        public string Name;
        public string Value;

        public LogField(string Name, string Value)
        {
            this.Name = Name;
            this.Value = Value;
        }
    }

    public abstract class Log
    {
        #region fields
        private ushort LOGTypeVar;
        private ushort LOGCodeVar;
        private DateTime DateHVar;
        /// <summary>
        /// Created in the constructor, so it is never null; ListFields hands out this same list, so
        /// callers can change it directly.
        /// </summary>
        private List<LogField> ListFieldsVar;
        #endregion

        #region public properties
        public ushort LOGType
        {
            get { return LOGTypeVar; }
        }

        public ushort LOGCode
        {
            get { return LOGCodeVar; }
        }

        public DateTime DateH
        {
            get { return DateHVar; }
        }

        public List<LogField> ListFields
        {
            get { return ListFieldsVar; }
        }
        #endregion

        #region constructor
        public Log(ushort LOGType, ushort LOGCode, DateTime DateH)
        {
            this.LOGTypeVar = LOGType;
            this.LOGCodeVar = LOGCode;
            this.DateHVar = DateH;
            this.ListFieldsVar = new List<LogField>();
        }
        #endregion

        #region public methods
        /// <summary>
        /// The base version ignores FieldNum and appends in call order, keeping duplicate names,
        /// then returns 1.
        /// </summary>
        public virtual ushort AddField(ushort FieldNum, string FieldName, string FieldValue)
        {
            ListFieldsVar.Add(new LogField(FieldName, FieldValue));
            return 1;
        }

        /// <summary>
        /// Save the current log
        /// </summary>
        /// <returns>1 if successfully saved</returns>
        public abstract ushort Save();
        #endregion

    }

    public abstract class Logger
    {
        #region fields
        private ushort ProgramIDVar;
        private string ProgramNameVar;
        private DateTime DateHVar;
        /// <summary>
        /// Logger has no getter for this value, so FileLogger stores the same LoggerID again in its
        /// own field to expose it.
        /// </summary>
        private uint LoggerIDVar;
        private Log ActiveLogVar;
        #endregion

        #region public properties
        public ushort ProgramID
        {
            get { return ProgramIDVar; }
        }

        public string ProgramName
        {
            get { return ProgramNameVar; }
        }

        public DateTime DateH
        {
            get { return DateHVar; }
        }

        public Log ActiveLog
        {
            get { return ActiveLogVar; }
        }
        #endregion

        #region constructor
        public Logger(ushort ProgramID, string ProgramName, DateTime DateH, uint LoggerID)
        {
            this.ProgramIDVar = ProgramID;
            this.ProgramNameVar = ProgramName;
            this.DateHVar = DateH;
            this.LoggerIDVar = LoggerID;
        }

        #endregion

        #region public methods
        /// <summary>
        /// Each call replaces ActiveLog without saving the previous entry, so Save must be called
        /// on an entry before the next AddLog if it is to be written.
        /// </summary>
        public Log AddLog(ushort LOGType, ushort LOGCode, DateTime DateH)
        {
            ActiveLogVar = AddLogC(LOGType, LOGCode, DateH);
            return ActiveLogVar;
        }

        public abstract Log AddLogC(ushort LOGType, ushort LOGCode, DateTime DateH);
        #endregion
    }

    /// <summary>
    /// AddField returns 1 without storing anything, so ListFields stays empty, and Save writes
    /// nothing and returns 1.
    /// </summary>
    class TestLog : Log
    {

        public TestLog(ushort LOGType, ushort LOGCode, DateTime DateH)
            : base(LOGType, LOGCode, DateH)
        {

        }

        public override ushort AddField(ushort FieldNum, string FieldName, string FieldValue)
        {
            return 1;
        }

        public override ushort Save()
        {
            return 1;
        }
    }

    class TestLogger : Logger
    {
        public TestLogger(ushort ProgramID, string ProgramName, DateTime DateH, uint LoggerID)
            : base(ProgramID, ProgramName, DateH, LoggerID)
        {

        }

        public override Log AddLogC(ushort LOGType, ushort LOGCode, DateTime DateH)
        {
            return new TestLog(LOGType, LOGCode, DateH);
        }

    }

    /// <summary>
    /// Entry of FileLogger: Save appends it as one line to the program's log file.
    /// </summary>
    class FileLog : Log
    {
        private FileLogger LoggerVar;

        public FileLog(FileLogger Logger, ushort LOGType, ushort LOGCode, DateTime DateH)
            : base(LOGType, LOGCode, DateH)
        {
            this.LoggerVar = Logger;
        }

        /// <summary>
        /// Appends date, program id and name, logger id, LOGType, LOGCode and every field
        /// name=value as one line to [ProgramName].log beside this assembly.
        /// </summary>
        /// <returns>1 after saving</returns>
        public override ushort Save()
        {
            StringBuilder line = new StringBuilder();
            // For example, ProgramID 7, ProgramName App, LoggerID 3, LOGType 2 and LOGCode 15 give
            // the timestamp followed by 7, App, 3, 2 and 15, all tab-separated. A field (user, x)
            // then adds a tab and user=x. DateH here is the entry's own time, not the logger's.
            line.AppendFormat("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}\t{5}", DateH, LoggerVar.ProgramID,
                LoggerVar.ProgramName, LoggerVar.LoggerID, LOGType, LOGCode);
            foreach (LogField field in ListFields)
            {
                line.AppendFormat("\t{0}={1}", field.Name, field.Value);
            }
            // AppendAllText creates the file if it is missing and opens it anew on each call. An
            // I/O error is thrown to the caller, so 1 is returned only after the write succeeds.
            File.AppendAllText(LoggerVar.LogFileName, line.ToString() + Environment.NewLine);
            return 1;
        }
    }

    /// <summary>
    /// Logger whose entries are saved to a text log file named after the program, in the folder of
    /// the executing assembly.
    /// </summary>
    class FileLogger : Logger
    {
        private uint LoggerIDVar;

        public uint LoggerID
        {
            get { return LoggerIDVar; }
        }

        public string LogFileName
        {
            // Recomputed on every read from the assembly location; ProgramName is used as given,
            // so loggers sharing a name write to the same file.
            get { return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ProgramName + ".log"); }
        }

        public FileLogger(ushort ProgramID, string ProgramName, DateTime DateH, uint LoggerID)
            : base(ProgramID, ProgramName, DateH, LoggerID)
        {
            this.LoggerIDVar = LoggerID;
        }

        public override Log AddLogC(ushort LOGType, ushort LOGCode, DateTime DateH)
        {
            // Passes itself so that FileLog.Save reads the program id, name, logger id and file
            // name at save time.
            return new FileLog(this, LOGType, LOGCode, DateH);
        }
    }

    public class PStrater
    {
        /// <summary>
        /// Returns a FileLogger, whose entries are saved to the program's log file.
        /// </summary>
        public static Logger newLogger(ushort ProgramID, string ProgramName, DateTime DateH, uint LoggerID)
        {
            // The declared return type is the abstract Logger, so callers reach LoggerID and
            // LogFileName only by casting.
            return new FileLogger(ProgramID, ProgramName, DateH, LoggerID);
        }
    }
}
