/*
 * Maps the document root for XmlSerializer. RQ carries the DAT and MAC child elements and the V
 * attribute. RQMAC puts ID in an attribute and Value in the element's own text, so the hash is the
 * text of the MAC element. Each property only reads and writes its backing field.
 */
namespace XMLFormat {
    using System.Xml.Serialization;


    /// <summary>
    /// The document root &lt;RQ V="1"&gt;: DAT, then MAC (the previous document's hash, with the
    /// offline id in ID when there is one). A document without MAC leaves MAC null.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class RQ {
        
        private RQDAT dATField;
        
        /// <summary>
        /// Writing an RQ whose MAC is null emits no MAC element at all, because the type is not
        /// marked nullable.
        /// </summary>
        private RQMAC mACField;
        
        /// <summary>
        /// V is a byte, so reading a V that is not a whole number from 0 to 255 makes XmlSerializer
        /// fail.
        /// </summary>
        private byte vField;
        
        /// <remarks/>
        public RQDAT DAT {
            get {
                return this.dATField;
            }
            set {
                this.dATField = value;
            }
        }
        
        /// <remarks/>
        public RQMAC MAC {
            get {
                return this.mACField;
            }
            set {
                this.mACField = value;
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
    }
    
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class RQMAC {
        
        /// <summary>
        /// A null ID is left out of the written XML rather than written as an empty attribute.
        /// </summary>
        private string idField;
        
        /// <summary>
        /// Holds the text inside the MAC element, because Value is mapped with XmlText rather than
        /// as a child element.
        /// </summary>
        private string valueField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ID {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value {
            get {
                return this.valueField;
            }
            set {
                this.valueField = value;
            }
        }
    }
}
