/*
 * Defines the shapes that XmlSerializer reads and writes for one XML document. RQDAT is the outer
 * element, and its Z child holds repeated TXS and M entries plus single IO and NC entries. The
 * classes hold no logic: every property just reads or writes its private backing field, so all
 * behaviour comes from the serialization attributes. Value-type members without a Specified
 * partner are always written, a value of 0 included, and read back as 0 when absent. Only the TXS
 * entries carry Specified flags, which let TXI, TXO, DTI and DTO be left out.
 */
namespace XMLFormat {
    using System.Xml.Serialization;


    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQDAT {
        
        /// <summary>
        /// Z child element. With no XmlRoot attribute on the class, XmlSerializer uses RQDAT as the
        /// root element name when this type is serialized on its own.
        /// </summary>
        private RQDATZ zField;
        
        /// <summary>
        /// TS has no XmlAttribute, so unlike the other scalars here it becomes a child element,
        /// written after Z in declaration order.
        /// </summary>
        private ulong tsField;
        
        /// <summary>
        /// Stored as uint, so an FN value that is negative or above 4294967295 makes
        /// deserialization fail rather than wrap.
        /// </summary>
        private uint fnField;
        
        private ulong diField;
        
        /// <summary>
        /// V is a byte: "255" reads, but "256" or "-1" makes deserialization fail.
        /// </summary>
        private byte vField;
        
        /// <summary>
        /// A null TN or ZN is left out on write, and a missing attribute reads back as null.
        /// </summary>
        private string tnField;
        
        private string znField;
        
        /// <remarks/>
        public RQDATZ Z {
            get {
                return this.zField;
            }
            set {
                this.zField = value;
            }
        }
        
        /// <remarks/>
        public ulong TS {
            get {
                return this.tsField;
            }
            set {
                this.tsField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint FN {
            get {
                return this.fnField;
            }
            set {
                this.fnField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong DI {
            get {
                return this.diField;
            }
            set {
                this.diField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte V {
            get {
                return this.vField;
            }
            set {
                this.vField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TN {
            get {
                return this.tnField;
            }
            set {
                this.tnField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ZN {
            get {
                return this.znField;
            }
            set {
                this.znField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQDATZ {
        
        /// <summary>
        /// With XmlElement on the array, each TXS entry is a direct child of Z with no wrapping
        /// element; three TXS elements under Z read into a three-item array.
        /// </summary>
        private RQDATZTXS[] tXSField;
        
        /// <summary>
        /// M entries follow the same flat layout as TXS, written after them in declaration order.
        /// </summary>
        private RQDATZM[] mField;
        
        /// <summary>
        /// IO and NC are single child elements; setting either to null leaves it out of the output.
        /// </summary>
        private RQDATZIO ioField;
        
        private RQDATZNC ncField;
        
        /// <summary>
        /// NO here is a ushort attribute in the range 0 to 65535, unlike the int NO on NC.
        /// </summary>
        private ushort noField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("TXS")]
        public RQDATZTXS[] TXS {
            get {
                return this.tXSField;
            }
            set {
                this.tXSField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("M")]
        public RQDATZM[] M {
            get {
                return this.mField;
            }
            set {
                this.mField = value;
            }
        }
        
        /// <remarks/>
        public RQDATZIO IO {
            get {
                return this.ioField;
            }
            set {
                this.ioField = value;
            }
        }
        
        /// <remarks/>
        public RQDATZNC NC {
            get {
                return this.ncField;
            }
            set {
                this.ncField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ushort NO {
            get {
                return this.noField;
            }
            set {
                this.noField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQDATZTXS {
        
        /// <summary>
        /// TXPR and DTPR stay as raw text, with no numeric parsing or range check.
        /// </summary>
        private string tXPRField;
        
        /// <summary>
        /// TXTY, TXAL and TX are bytes, so each must fall between 0 and 255 or reading fails.
        /// </summary>
        private byte tXTYField;
        
        private string dTPRField;
        
        /// <summary>
        /// TXI is paired with TXISpecified: setting TXI = 5 while TXISpecified stays false writes
        /// no TXI attribute at all.
        /// </summary>
        private ulong tXIField;
        
        private bool tXIFieldSpecified;
        
        private ulong tXOField;
        
        private bool tXOFieldSpecified;
        
        private byte tXALField;
        
        private byte txField;
        
        /// <summary>
        /// SMI and SMO are signed here, so negative values read fine, while the same names in M and
        /// IO are ulong and reject a minus sign.
        /// </summary>
        private long sMIField;
        
        private long sMOField;
        
        /// <summary>
        /// DTI and DTO use the same Specified pairing as TXI and TXO, so each needs its flag set to
        /// appear in the output.
        /// </summary>
        private ulong dTIField;

        private bool dTIFieldSpecified;
        
        private ulong dTOField;

        private bool dTOFieldSpecified;

        /// <summary>
        /// Here TS is a uint attribute, unlike the ulong TS element on RQDAT.
        /// </summary>
        private uint tsField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string TXPR {
            get {
                return this.tXPRField;
            }
            set {
                this.tXPRField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte TXTY {
            get {
                return this.tXTYField;
            }
            set {
                this.tXTYField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DTPR {
            get {
                return this.dTPRField;
            }
            set {
                this.dTPRField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong TXI {
            get {
                return this.tXIField;
            }
            set {
                this.tXIField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool TXISpecified {
            // XmlIgnore keeps the flag itself out of the XML. XmlSerializer still finds it by name
            // to decide whether TXI is written, and sets it to true when TXI is present on read.
            get {
                return this.tXIFieldSpecified;
            }
            set {
                this.tXIFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong TXO {
            get {
                return this.tXOField;
            }
            set {
                this.tXOField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool TXOSpecified {
            // Reading a document without TXO leaves this false and TXO at 0, which tells an absent
            // attribute apart from an explicit TXO="0".
            get {
                return this.tXOFieldSpecified;
            }
            set {
                this.tXOFieldSpecified = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte TXAL {
            get {
                return this.tXALField;
            }
            set {
                this.tXALField = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte TX {
            get {
                return this.txField;
            }
            set {
                this.txField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long SMI {
            get {
                return this.sMIField;
            }
            set {
                this.sMIField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public long SMO {
            get {
                return this.sMOField;
            }
            set {
                this.sMOField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong DTI {
            get {
                return this.dTIField;
            }
            set {
                this.dTIField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DTISpecified {
            // Must be set to true before serializing if DTI is to be written; copying a TXS entry
            // without this flag drops DTI.
            get {
                return this.dTIFieldSpecified;
            }
            set {
                this.dTIFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong DTO {
            get {
                return this.dTOField;
            }
            set {
                this.dTOField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DTOSpecified {
            // Reading sets this only when a DTO attribute exists, so code should check it before
            // trusting DTO.
            get {
                return this.dTOFieldSpecified;
            }
            set {
                this.dTOFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint TS {
            get {
                return this.tsField;
            }
            set {
                this.tsField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQDATZM {
        
        /// <summary>
        /// NM is kept as raw text; a null value omits the attribute.
        /// </summary>
        private string nmField;
        
        /// <summary>
        /// T is a byte, limited to 0 to 255.
        /// </summary>
        private byte tField;
        
        /// <summary>
        /// The six S-prefixed values are all ulong with no Specified flags, so each is written even
        /// when 0 and rejects negative input on read.
        /// </summary>
        private ulong sMIField;
        
        private ulong sMOField;
        
        private ulong sMIMField;
        
        private ulong sMIPField;
        
        private ulong sMOMField;
        
        private ulong sMOPField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string NM {
            get {
                return this.nmField;
            }
            set {
                this.nmField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte T {
            get {
                return this.tField;
            }
            set {
                this.tField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMI {
            get {
                return this.sMIField;
            }
            set {
                this.sMIField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMO {
            get {
                return this.sMOField;
            }
            set {
                this.sMOField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMIM {
            get {
                return this.sMIMField;
            }
            set {
                this.sMIMField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMIP {
            get {
                return this.sMIPField;
            }
            set {
                this.sMIPField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMOM {
            get {
                return this.sMOMField;
            }
            set {
                this.sMOMField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMOP {
            get {
                return this.sMOPField;
            }
            set {
                this.sMOPField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQDATZIO {
        
        /// <summary>
        /// IO carries only SMO, SMI and T, with the same unsigned and byte limits as the matching
        /// members of M.
        /// </summary>
        private ulong sMOField;
        
        private ulong sMIField;
        
        /// <summary>
        /// A missing T attribute reads back as 0, because no Specified flag marks its absence.
        /// </summary>
        private byte tField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMO {
            get {
                return this.sMOField;
            }
            set {
                this.sMOField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ulong SMI {
            get {
                return this.sMIField;
            }
            set {
                this.sMIField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public byte T {
            get {
                return this.tField;
            }
            set {
                this.tField = value;
            }
        }
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQDATZNC {
        
        /// <summary>
        /// NI and NO are signed ints, so negative counts read without error; this NO is independent
        /// of the ushort NO on Z.
        /// </summary>
        private int niField;
        
        private int noField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int NI {
            get {
                return this.niField;
            }
            set {
                this.niField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int NO {
            // When the NC element is absent, the whole NC property stays null rather than holding
            // zeros, so callers reach NO only after checking NC.
            get {
                return this.noField;
            }
            set {
                this.noField = value;
            }
        }
    }
}
