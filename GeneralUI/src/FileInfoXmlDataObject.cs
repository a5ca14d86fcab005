/*
 * Wraps one XMLInfo record as a file-info item labelled "Archive Xml Info". The constructor copies
 * ten string fields from the record, Ui names the XmlInfo control as its viewer, and ToString
 * renders the fields as text for that control.
 */
using System;
using System.Text;

namespace GeneralUI {
    class FileInfoXmlDataObject : FileInfoItemDataObject {
        /// <summary>
        /// Values are copied once, so later reassignments on xmlInfo are not reflected here; a null
        /// xmlInfo throws NullReferenceException.
        /// </summary>
        public FileInfoXmlDataObject(FilePreparation.FilePreparationManager.FileItemExtraInfo.XMLInfo xmlInfo):base("Archive Xml Info") {
            this.AhangSaz = xmlInfo.AhangSaz;
            this.Halat = xmlInfo.Halat;
            this.NoeMoosighi = xmlInfo.NoeMoosighi;
            this.Mozoo = xmlInfo.Mozoo;
            this.NoeManba = xmlInfo.NoeManba;
            this.Onvan = xmlInfo.Onvan;
            this.AddreseArchive = xmlInfo.AddreseArchive;
            this.Moddat = xmlInfo.Moddat;
            this.GhabeliatePakhsh = xmlInfo.GhabeliatePakhsh;
            this.ID = xmlInfo.ID;
            }
        /// <summary>
        /// The getter always returns XmlInfo, and the empty setter discards any assignment.
        /// </summary>
        public override Type Ui {
            get {
                return typeof (XmlInfo);
            }
            protected set { }
        }
        public string AhangSaz { get; set; }
        public string Halat { get; set; }
        public string NoeMoosighi { get; set; }
        public string Mozoo { get; set; }
        public string NoeManba { get; set; }
        public string Onvan { get; set; }
        public string AddreseArchive { get; set; }
        public string Moddat { get; set; }
        public string GhabeliatePakhsh { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Writes one "Name:value" line per field in a fixed order; a null field still gets a line,
        /// with nothing after the colon.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("AhangSaz:" + this.AhangSaz);
            sb.AppendLine("Halat:" + this.Halat);
            sb.AppendLine("NoeMoosighi:" + this.NoeMoosighi);
            sb.AppendLine("Mozoo:" + this.Mozoo);
            sb.AppendLine("NoeManba:" + this.NoeManba);
            sb.AppendLine("Onvan:" + this.Onvan);
            sb.AppendLine("AddreseArchive:" + this.AddreseArchive);
            sb.AppendLine("Moddat:" + this.Moddat);
            sb.AppendLine("GhabeliatePakhsh:" + this.GhabeliatePakhsh);
            sb.AppendLine("ID:" + this.ID);
            return sb.ToString();
        }
    }
}
