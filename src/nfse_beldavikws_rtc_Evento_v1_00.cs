/*
 * XmlSerializer model of the NFS-e cancellation event. TCEvento wraps TCInfEvento, which nests the
 * registration request TCPedRegEvt and its TCInfPedReg. That request carries the author, the NFS-e
 * key and the e101101 cancellation detail. Enum fields are always written, taking their first
 * member when unset, and XmlEnum gives the text that appears in the XML.
 */
using System.Xml.Serialization;

// Leiaute nacional do evento da NFS-e (versão 1.00), só com os membros que o plug-in usa.
// Serializar com o namespace padrão http://www.sped.fazenda.gov.br/nfse.
namespace nfse_beldavikws_rtc_Evento.V1_00
{
    [XmlRoot("evento")]
    public class TCEvento
    {
        public TCInfEvento infEvento;
        [XmlAttribute]
        public string versao;
    }

    public class TCInfEvento
    {
        public string verAplic;
        public TSAmbGeradorEvt ambGer;
        public string nSeqEvento;
        public string dhProc;
        public string nDFe;
        public TCPedRegEvt pedRegEvento;
        [XmlAttribute]
        public string Id;
    }

    public class TCPedRegEvt
    {
        public TCInfPedReg infPedReg;
        [XmlAttribute]
        public string versao;
    }

    public class TCInfPedReg
    {
        public TSTipoAmbiente tpAmb;
        public string verAplic;
        public string dhEvento;
        /// <summary>
        /// ItemElementName decides whether Item is written as CNPJAutor or CPFAutor; left unset, it
        /// is CNPJAutor, the first member.
        /// </summary>
        [XmlElement("CNPJAutor")]
        [XmlElement("CPFAutor")]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
        public string chNFSe;
        public string nPedRegEvento;
        /// <summary>
        /// Item1 may hold only a TE101101, written as e101101; null leaves the element out.
        /// </summary>
        [XmlElement("e101101", typeof(TE101101))]
        public object Item1;
        [XmlAttribute]
        public string Id;
    }

    public class TE101101
    {
        /// <summary>
        /// xDesc and cMotivo each declare one member, so they can only write 'Cancelamento de
        /// NFS-e' and '9'.
        /// </summary>
        public TE101101XDesc xDesc;
        public TSCodJustCanc cMotivo;
        public string xMotivo;
    }

    public enum ItemChoiceType
    {
        CNPJAutor,
        CPFAutor,
    }

    public enum TSAmbGeradorEvt
    {
        [XmlEnum("1")]
        Item1,
    }

    public enum TSTipoAmbiente
    {
        [XmlEnum("1")]
        Item1,
        [XmlEnum("2")]
        Item2,
    }

    public enum TE101101XDesc
    {
        [XmlEnum("Cancelamento de NFS-e")]
        CancelamentodeNFSe,
    }

    public enum TSCodJustCanc
    {
        [XmlEnum("9")]
        Item9,
    }
}
