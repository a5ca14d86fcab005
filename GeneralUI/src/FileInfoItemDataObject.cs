/*
 * Base for one tab's data: a fixed title for the tab header and the view type that FileInfo
 * instantiates to display it. The BWF item copies fields from a BWFChunk into settable properties
 * for binding.
 */
using System;

namespace GeneralUI
{
    public abstract class FileInfoItemDataObject
    {
        public FileInfoItemDataObject(string title)
        {
            Title = title;
        }
        public string Title { get; private set; }

        /// <summary>
        /// Subclasses return a fixed type and their setter throws, so only the getter may be used.
        /// </summary>
        public abstract Type Ui { get; protected set; }
    }

    class FileInfoBwfDataObject : FileInfoItemDataObject
    {
        public FileInfoBwfDataObject(DaldaRa.BWFChunk bwfChunk)
            : base("Bwf Info")
        {
            CodingHistory = bwfChunk.CodingHistory;
            Description = bwfChunk.Description;
            Origination = bwfChunk.Origination;
            Originator = bwfChunk.Originator;
            SampleRate = bwfChunk.SampleRate;
            Version = bwfChunk.Version;
        }
        public string CodingHistory { get; set; }
        public string Description { get; set; }
        public DateTime Origination { get; set; }
        public string Originator { get; set; }
        public string OriginatorReference { get; set; }
        public Int32 SampleRate { get; set; }
        public Int16 Version { get; set; }

        #region FileInfoItemDataObject Members

        /// <summary>
        /// Names BwfInfo, whose binding method accepts only this item type.
        /// </summary>
        public override Type Ui
        {
            get { return typeof(BwfInfo); }
            protected set { throw new NotImplementedException(); }
        }

        #endregion
    }
}
